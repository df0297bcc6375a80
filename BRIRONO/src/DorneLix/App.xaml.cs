/*
 * Opens the application log as soon as the app object is constructed, then routes exceptions from
 * four sources through one logging method.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DorneLix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            BRIRONO.Conference.Framework.Logging.Log._Open("KioCall App");

            // Handle all application exceptions
            System.AppDomain.CurrentDomain.UnhandledException += (s, e) => UnhandledException(e?.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => UnhandledException(e?.Exception);
            System.Windows.Forms.Application.ThreadException += (s, e) => UnhandledException(e?.Exception);
            this.DispatcherUnhandledException += (s, e) => UnhandledException(e?.Exception);
        }
        private void UnhandledException(Exception exc)
        {
            // A null exception is logged as "[NULL]" instead of an empty message.
            BRIRONO.Conference.Framework.Logging.Log.Err("An unhandled exception has occurred:\r\n\r\n" + (exc?.ToString() ?? "[NULL]"), 0);
        }
    }
}
