/*
 * Starts the program. The main window is created and made the application's MainWindow before any
 * other window, so closing the splash does not end the program. Started by Windows with --startup
 * (what SettingsStore.SetStartup stores), it skips the splash and shows the main window minimized.
 */
using System.Windows;

namespace SecurityForgeUltimate;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose};
        app.Startup+=async(_,_)=>
        {
            var main=new MainWindow(new ProductAdapter());app.MainWindow=main;
            if(args.Contains("--startup")) main.WindowState=WindowState.Minimized; else await new SplashWindow().RunAsync();
            main.Show();
        };
        app.Run();
    }
}
