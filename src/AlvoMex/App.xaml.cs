using System;
using System.Threading;
using System.Windows;

namespace AlvoMex;

public partial class App : Application
{
    public const string AppVersion = "1.4.3";
    private static Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _mutex = new Mutex(true, "CALLAREL_DroidForge_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            // already running — surface the existing window
            try
            {
                var cur = System.Diagnostics.Process.GetCurrentProcess();
                foreach (var p in System.Diagnostics.Process.GetProcessesByName(cur.ProcessName))
                {
                    if (p.Id != cur.Id && p.MainWindowHandle != IntPtr.Zero) { Core.Native.BringToFront(p.MainWindowHandle); break; }
                }
            }
            catch { }
            Shutdown();
            return;
        }
        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Core.Log.Error("Unhandled", a.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) => { Core.Log.Error("Unobserved task", a.Exception); a.SetObserved(); };

        var w = new MainWindow();
        MainWindow = w;
        w.Show();
    }

    private void OnUiException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Core.Log.Error("UI exception", e.Exception);
        e.Handled = true; // keep the app alive
        try
        {
            UI.Dlg.Show(Current?.MainWindow, "Something went wrong", e.Exception.Message +
                "\n\nDroidForge kept running. Details were written to the log (Settings → Open logs).",
                UI.DlgKind.Error, "OK");
        }
        catch { }
    }
}
