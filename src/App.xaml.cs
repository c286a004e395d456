/*
 * Handles exceptions that reach the UI dispatcher by informing the user, tracing the exception,
 * and ending the process.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Daz_to_VAR_Converter;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        // The message box is modal, so the trace entry is written only after the user dismisses
        // it.
        MessageBox.Show("An unexpected exception has occurred. Shutting down the application. Please check the log file for more details.");
        Log.Write("APP Startup", args.Exception);
        args.Handled = true;
        Environment.Exit(0);
    }
}
