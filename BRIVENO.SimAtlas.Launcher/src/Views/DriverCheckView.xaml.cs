using System.Windows.Controls;

namespace BRIVENO.SimAtlas.Launcher.Views;

/// <summary>
///     Interaction logic for DriverCheckView.xaml
/// </summary>
public partial class DriverCheckView : UserControl
{
    public DriverCheckView()
    {
        // InitializeComponent builds the XAML tree; until it runs, named elements from the markup
        // are null.
        InitializeComponent();
    }
}
