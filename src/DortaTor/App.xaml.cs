/*
 * Starts the app by creating the main window in OnLaunched, keeping it in an instance field and in
 * the static MainWindowInstance, then activating it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace DortaTor;

[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
[global::WinRT.WinRTExposedType(typeof(global::WinRT.LauncherVtableClasses.DortaTor_AppWinRTTypeDetails))]
public partial class App : Application, IXamlMetadataProvider
{
    private Window _window;

    /// <summary>
    /// Null until OnLaunched has run.
    /// </summary>
    public static Window MainWindowInstance { get; private set; }

    public App()
    {
        this.InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        MainWindowInstance = _window;
        _window.Activate();
    }
}
