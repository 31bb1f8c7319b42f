using System.Windows;

namespace ZennoRio.Security.Scanner;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        var app = new Application();
        // An unexpected UI failure is logged with its code and shown, and the window stays open.
        app.DispatcherUnhandledException += (_, e) => { e.Handled = true; ScannerFailureLog.Write("UI", e.Exception); MessageBox.Show("Skener je naišao na neočekivanu grešku. Kod: " + ScannerFailureLog.Code(e.Exception), "ZennoRio Security Scanner", MessageBoxButton.OK, MessageBoxImage.Warning); };
        app.Run(new MainWindow());
    }
}
