using System.Windows;

namespace Dorvarix.Cad.Installer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        // "--preview <step>" renders the window at that step, and lets it be closed from outside.
        if (e.Args is ["--preview", var step] && int.TryParse(step, out var previewStep))
        {
            window.ApplyPreviewState(previewStep);
            window.AllowPreviewClose();
        }
        window.Show();
    }
}
