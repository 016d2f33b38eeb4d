/*
 * Code-behind for the launcher window: given a view model, it sets it as the data context and
 * passes the window's closing event to it, except in the designer.
 */
using System.ComponentModel;
using BRIVENO.SimAtlas.Launcher.ViewModels;

namespace BRIVENO.SimAtlas.Launcher;

/// <summary>
///     LauncherWindow.xaml 的交互逻辑
/// </summary>
public partial class LauncherWindow
{
    public LauncherWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the early designer return still leaves
    /// a built window.
    /// </summary>
    public LauncherWindow(LauncherViewModel viewModel) : this()
    {
        // 设计器模式检查：如果是设计器，跳过需要依赖注入的逻辑
        if (DesignerProperties.GetIsInDesignMode(this)) return;

        DataContext = viewModel;

        Closing += viewModel.OnWindowClosing;
    }
}
