/*
 * Defines the WPF application that WpfDispatcher hosts; an exception that escapes its dispatcher
 * is logged and marked handled, so the dispatcher loop keeps running.
 */
using System.Windows;
using System.Windows.Threading;
using Serilog;

namespace ZenveVia.Common.Tools.Wpf
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            Log.Error(e.Exception, "Unhandled WpfDispatcher exception.");
        }
    }
}
