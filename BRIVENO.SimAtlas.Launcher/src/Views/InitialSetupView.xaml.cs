using System.Windows.Controls;

namespace BRIVENO.SimAtlas.Launcher.Views;

/// <summary>
///     Interaction logic for InitialSetupView.xaml
/// </summary>
public partial class InitialSetupView : UserControl
{
    public InitialSetupView()
    {
        // InitializeComponent loads the XAML-defined layout; code touching named elements must
        // come after this call.
        InitializeComponent();
    }
}
