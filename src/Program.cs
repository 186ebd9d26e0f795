/*
 * Sets up logging in the base folder and applies environment overrides for host, port and signing
 * key. A second patcher for the same folder only calls `Instance.ShowOther` and exits; otherwise
 * Windows Forms is configured and `MainForm` runs until closed.
 */
namespace PelmeNex;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            Log.Write("Unbehandelt: " + e.ExceptionObject);
        string bas = Paths.BaseDir();
        Log.Base = bas;
        // Another patch server signs with its own key; unset, the built-in values stay.
        Cfg.Host = Environment.GetEnvironmentVariable("PELMENEX_HOST") ?? Cfg.Host;
        // The port changes only when the variable parses as an integer.
        if (int.TryParse(Environment.GetEnvironmentVariable("PELMENEX_HTTP_PORT"), out int port)) Cfg.HttpPort = port;
        Cfg.PublicKey = Environment.GetEnvironmentVariable("PELMENEX_PUBLIC_KEY") ?? Cfg.PublicKey;

        // Ein Patcher je Ordner.
        if (!Instance.Acquire(bas))
        {
            Instance.ShowOther();
            return 0;
        }
        Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Routes UI-thread exceptions to `ThreadException`, which logs them instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) =>
            Log.Write("Fenster: " + e.Exception);
        Application.Run(new MainForm(bas));
        return 0;
    }
}
