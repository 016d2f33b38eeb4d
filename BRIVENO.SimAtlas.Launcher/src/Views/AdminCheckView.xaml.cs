using System.Windows.Controls;

namespace BRIVENO.SimAtlas.Launcher.Views;

/// <summary>
///     Interaction logic for AdminCheckView.xaml
/// </summary>
public partial class AdminCheckView : UserControl
{
    public AdminCheckView()
    {
        // InitializeComponent loads the XAML markup and wires named elements; it must run first in
        // the constructor.
        InitializeComponent();
    }
}
