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

        // Ein Patcher je Ordner.
        if (!Instance.Acquire(bas))
        {
            Instance.ShowOther();
            return 0;
        }
        Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) =>
            Log.Write("Fenster: " + e.Exception);
        Application.Run(new MainForm(bas));
        return 0;
    }
}
