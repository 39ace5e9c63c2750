/*
 * Loads the configuration and resolves the console URI, showing the error and exiting if that
 * throws InvalidOperationException. Otherwise it runs WPF with MainWindow, and closing that window
 * ends the process.
 */
using System;
using System.Windows;

namespace WelvaTia.Tecnico;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var config = AppConfig.Load();
        Uri consoleUri;
        try
        {
            consoleUri = config.GetConsoleUri();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "WelvaTia", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new MainWindow(config, consoleUri));
    }
}
