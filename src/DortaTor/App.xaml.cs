using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using DortaTor.Launcher_XamlTypeInfo;

namespace DortaTor;

/// <summary>
/// When marshalled, App reports the overrides interface as its class name and exposes the
/// interfaces listed in the type details class.
/// </summary>
[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
[global::WinRT.WinRTExposedType(typeof(global::WinRT.LauncherVtableClasses.DortaTor_AppWinRTTypeDetails))]
public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    private Window _window;

    /// <summary>
    /// Null until OnLaunched runs; replaced if OnLaunched runs again.
    /// </summary>
    public static Window MainWindowInstance { get; private set; }

    public App()
    {
        this.InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        // Assigned before Activate so code that runs during activation can already reach the
        // window.
        MainWindowInstance = _window;
        _window.Activate();
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        // Resources
        System.Uri resourceLocator = new System.Uri("ms-appx:///App.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
    }

    /// <summary>
    /// Creates the Microsoft.UI.Xaml.Markup.IXamlMetadataProvider AppProvider lazily.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    private DortaTor.Launcher_XamlTypeInfo.XamlMetaDataProvider _AppProvider
    {
        // Created on the first GetXamlType or GetXmlnsDefinitions call; all three metadata methods
        // then share this one provider.
        get
        {
            if(__appProvider == null)
            {
                __appProvider = new DortaTor.Launcher_XamlTypeInfo.XamlMetaDataProvider();
            }
            return __appProvider;
        }
    }
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
    {
        return _AppProvider.GetXamlType(type);
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
    {
        return _AppProvider.GetXamlType(fullName);
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return _AppProvider.GetXmlnsDefinitions();
    }
    /// <summary>
    /// Guards InitializeComponent so App.xaml is loaded at most once, even if the method is called
    /// again.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    private bool _contentLoaded;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    private DortaTor.Launcher_XamlTypeInfo.XamlMetaDataProvider __appProvider;
}
