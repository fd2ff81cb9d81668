/*
 * Starts the editor. Bench plugins are loaded first. If "--bench" is among the arguments, the
 * command-line bench runs and the application exits with its return code. Otherwise the first
 * argument that names an existing file is remembered as a full path, and the main window opens.
 */
using System.Windows;

namespace SchemeEditor
{
    public partial class App : Application
    {
        public static string StartupFile;
        protected override void OnStartup(StartupEventArgs e)
        {
            // Loaded before the argument check, so both the command-line bench and the window see
            // the plugin handlers.
            SchemeEditor.Sim.BenchPlugins.LoadAll();
            if (System.Array.IndexOf(e.Args, "--bench") >= 0)
            {
                int code = SchemeEditor.View.Bench.BenchCommandLine.Run(e.Args);
                Shutdown(code);
                return;
            }
            foreach (var a in e.Args)
                if (!string.IsNullOrEmpty(a) && !a.StartsWith("/", System.StringComparison.Ordinal) && System.IO.File.Exists(a))
            {
                StartupFile = System.IO.Path.GetFullPath(a);
                break;
            }
            base.OnStartup(e);
            var w = new View.MainWindow();
            MainWindow = w;
            w.Show();
        }
    }
}
