using System.Windows;
using System.Windows.Media;
using BraroRia.Localization;

namespace BraroRia;

/// <summary>
/// The Windows program's start: the Application first (the language packs are applied to its
/// resources), then the complete localization, then the main window.
/// </summary>
public static class App
{
    [STAThread]
    public static int Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Resources["ThemeSurface"] = new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xFA));
        CompleteLocalization.Install();
        return app.Run(new MainWindow());
    }
}
