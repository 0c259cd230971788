/*
 * Registers handlers for unhandled exceptions from the UI dispatcher, from any thread in the app
 * domain, and from unobserved faulted tasks, and each one shows an error message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FileManager
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The handlers are attached only after base startup, so exceptions raised before this
            // point are not caught here.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            MessageBox.Show($"Si è verificato un errore durante l'esecuzione del programma, contattare l'assistenza \nErrore: {e.Exception.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marks the exception as observed so the runtime does not escalate it.
            e.SetObserved();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Shows no exception detail, and this event cannot stop the process from terminating.
            MessageBox.Show("Si è verificato un errore durante l'esecuzione del programma, contattare l'assistenza", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show($"Si è verificato un errore durante l'esecuzione del programma, contattare l'assistenza \nErrore: {e.Exception.Message}", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after the message box closes.
            e.Handled = true;
        }
    }
}
