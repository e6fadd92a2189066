/*
 * Hosts one WPF application on its own STA thread, so code on other threads can run work and open
 * windows through that application's dispatcher. Start must come first. Under a lock it creates
 * the thread, which builds App and runs its message loop, and then blocks for up to 5000 ms
 * waiting for the Startup event. The InvokeAsync and ShowWindow methods then queue delegates on
 * that dispatcher and return once they have run.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Serilog;

namespace ZenveVia.Common.Tools.Wpf
{
    public class WpfDispatcher
    {
        /// <summary>
        /// Current is the single shared instance; the protected constructor leaves subclasses as
        /// the only other way to create one.
        /// </summary>
        public static WpfDispatcher Current { get; } = new WpfDispatcher();

        protected Thread _applicationThread;
        private App _application;
        private ManualResetEvent _appStartedEvent;
        private readonly object _initLock = new object();

        private readonly int _appStartupTimeoutMs = 5000;

        protected WpfDispatcher() { }

        public async Task InvokeAsync(Action callback, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            await _application?.Dispatcher?.InvokeAsync(callback, priority);
        }

        public async Task<T> InvokeAsync<T>(Func<T> callback, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            return await _application?.Dispatcher?.InvokeAsync(callback, priority);
        }

        public async Task<ViewModelType> ShowWindow<WindowType, ViewModelType>() 
            where WindowType : Window, new()
            where ViewModelType : class
        {
            return await _application?.Dispatcher?.InvokeAsync(() =>
            {
                var window = new WindowType();
                window.Show();
                return window.DataContext as ViewModelType;
            });
        }

        public async Task<ViewModelType> ShowWindowModal<WindowType, ViewModelType>()
            where WindowType : Window, new()
            where ViewModelType : class
        {
            return await _application?.Dispatcher?.InvokeAsync(() =>
            {
                var window = new WindowType();
                // ShowDialog blocks inside the dispatcher call until the window closes, so this
                // task completes only then; the result is null when DataContext is not a
                // ViewModelType.
                window.ShowDialog();
                return window.DataContext as ViewModelType;
            });
        }

        public void Start()
        {
            try
            {
                lock (_initLock)
                {
                    // A second Start, even from another thread, waits on the lock until the first
                    // one finishes, and then only logs.
                    if (_applicationThread != null)
                    {
                        Log.Warning("Attempted to start WpfDispatcher more than once.");
                        return;
                    }

                    _appStartedEvent = new ManualResetEvent(false);

                    _applicationThread = new Thread(() =>
                    {
                        try
                        {
                            AppRun();
                        }
                        catch (TypeInitializationException e)
                        {
                            Log.Warning(e, "Failed to initialize WpfDispatcher.");
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Failed to initialize WpfDispatcher.");
                        }
                    });
                    _applicationThread.SetApartmentState(ApartmentState.STA);
                    _applicationThread.Start();

                    // A timeout is only logged, and Start returns either way; if AppRun throws,
                    // the event is never set and Start waits the full 5000 ms.
                    if (!_appStartedEvent.WaitOne(_appStartupTimeoutMs))
                    {
                        Log.Warning("WpfDispatcher startup took longer than {timeout} milliseconds.",
                            _appStartupTimeoutMs);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to initialize WpfDispatcher.");
            }
        }

        /// <summary>
        /// NoInlining keeps this body out of the thread lambda, so the WPF types it uses are loaded
        /// at this call, inside the lambda's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AppRun()
        {
            _application = new App();
            // With explicit shutdown, closing the last window doesn't end Run, so the dispatcher
            // stays available for later windows.
            _application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _application.Startup += Application_Startup;
            _application.Run();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            _appStartedEvent.Set();
        }
    }
}
