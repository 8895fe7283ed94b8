/*
 * Starts the WPF app as one instance per user session, using a named mutex that is held until
 * exit; a second launch shows a message and shuts down. With the --smoke-test argument it opens
 * the main window, runs its smoke test on the dispatcher and exits with code 0, or with code 1
 * after writing the exception to a file. Otherwise it simply shows the main window.
 */
using System.Windows;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace NorteTia;

public partial class App : Application
{
    private System.Threading.Mutex? instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The Local\ prefix scopes the mutex to the current session, and initial ownership keeps
        // it held until OnExit disposes it.
        instance = new System.Threading.Mutex(true, @"Local\NorteTiaDesktop", out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("NorteTia is already open.");
            Shutdown();
            return;
        }

        if (e.Args.Contains("--smoke-test"))
        {
            // Closing the window would otherwise end the app before Shutdown sets the exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new MainWindow();
            window.Show();
            // Queued so the smoke test runs only after startup finishes.
            window.Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    await window.SmokeTest();
                    window.Close();
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "smoke-test-error.txt"), ex.ToString());
                    window.Close();
                    Shutdown(1);
                }
            });
        }
        else
        {
            new MainWindow().Show();
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        base.OnExit(e);
    }
}
