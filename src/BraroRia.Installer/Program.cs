/*
 * Main picks a mode from the command line and returns 0 on success or 1 on any exception.
 * "--validate-installed" checks the installation beside the executable, "--render-review" renders
 * the window into a folder, a bare run without a record opens the install wizard, and other runs
 * open the window on a verified installation root.
 */
using System;
using System.IO;
using System.Windows;

namespace BraroRia.Installer;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            // Created before any branch so the resource lookup and windows below have an
            // Application; closing the main window ends Run.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            if (args.Length == 1 && args[0] == "--validate-installed")
            {
                if (SetupEngine.ReadInstallation(AppContext.BaseDirectory, SetupEngine.PublicKey()) is null)
                    throw new InvalidDataException("No valid installation was found.");
                // Opening the embedded brand image confirms it is present; a failure there returns
                // exit code 1.
                using (Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Brand.png")).Stream)
                {
                    app.Shutdown();
                    return 0;
                }
            }
            if (args.Length == 2 && args[0] == "--render-review")
            {
                new InstallerWindow().RenderForReview(Path.GetFullPath(args[1]));
                app.Shutdown();
                return 0;
            }
            // Only "--remove-owned <root> <n>" takes the root from the arguments; every other run
            // uses the executable's folder.
            var root = args.Length == 3 && args[0] == "--remove-owned" ? args[1] : AppContext.BaseDirectory;
            // Run from a folder that holds no installation record, the setup opens its install
            // wizard on the release it carries.
            if (args.Length == 0 && !File.Exists(Path.Combine(root, SetupEngine.RecordName)))
            {
                app.Run(new InstallerWindow());
                return 0;
            }
            // A non-numeric third argument makes int.Parse throw, so the run ends with exit code
            // 1.
            int? parent = args.Length == 3 && args[0] == "--remove-owned" ? int.Parse(args[2]) : null;
            // Unrecognised arguments also reach this point, so they need a valid installation
            // record at the executable's folder.
            if (SetupEngine.ReadInstallation(root, SetupEngine.PublicKey()) is null)
                throw new InvalidDataException("No valid installation was found.");
            app.Run(new InstallerWindow(SetupEngine.ValidateRoot(root), parent));
            return 0;
        }
        catch (Exception ex)
        {
            // Only review runs write the error text to PREVIEW-ERROR.txt in the target folder;
            // other failures only return 1.
            if (args.Length == 2 && args[0] == "--render-review")
                File.WriteAllText(Path.Combine(Path.GetFullPath(args[1]), "PREVIEW-ERROR.txt"), ex.ToString());
            return 1;
        }
    }
}
