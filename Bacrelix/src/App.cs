using System;
using System.Windows;

namespace Bacrelix;

public class App : Application
{
    private bool _contentLoaded;

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.13.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("/Bacrelix;component/app.xaml", UriKind.Relative));
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.13.0")]
    [STAThread]
    public static void Main()
    {
        App app = new App();
        app.InitializeComponent();
        app.Run();
    }
    protected override void OnStartup(StartupEventArgs e) { base.OnStartup(e); Localization.Initialize(e.Args); MainWindow w = new(); MainWindow = w; w.InitializeUpdater(); w.Show(); }
}
