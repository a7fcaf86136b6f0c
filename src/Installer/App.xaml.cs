/*
 * Keeps the application to one running instance per session. The first process holds a named mutex
 * and waits on a named auto-reset event. A later process that finds the mutex already exists sets
 * that event and shuts itself down. In the first instance, the wait callback runs on a thread-pool
 * thread and posts to the UI dispatcher to restore and activate the main window. OnExit
 * unregisters the wait, disposes the event and releases the mutex.
 */
using System;
using System.Threading;
using System.Windows;

namespace Installer
{
    public partial class App : Application
    {
        private const string SingleInstanceMutexName = @"Local\BradaVik.InstallerLauncher";
        private const string ActivateEventName = @"Local\BradaVik.InstallerLauncher.Activate";

        private Mutex _singleInstanceMutex;
        private EventWaitHandle _activateEvent;
        private RegisteredWaitHandle _activateRegistration;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // Requests initial ownership. createdNew is false when another process in the same
            // session already made the mutex, and this process then does not own it.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            if (!createdNew)
            {
                SignalExistingInstance();
                Shutdown();
                return;
            }

            // With auto-reset, each Set releases one wait and clears the event. The registration
            // below repeats (executeOnlyOnce is false) and has no timeout, so it fires once for
            // every later launch.
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            _activateRegistration = ThreadPool.RegisterWaitForSingleObject(_activateEvent, delegate(object state, bool timedOut)
            {
                // The callback runs on a pool thread, so window access is posted to the
                // dispatcher. The cast yields null when MainWindow is unset or of another type,
                // and the signal is then ignored.
                Dispatcher.BeginInvoke(new Action(delegate()
                {
                    MainWindow window = MainWindow as MainWindow;
                    if (window != null)
                    {
                        window.RestoreAndActivate();
                    }
                }));
            }, null, Timeout.Infinite, false);

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_activateRegistration != null)
            {
                _activateRegistration.Unregister(null);
            }

            if (_activateEvent != null)
            {
                _activateEvent.Dispose();
            }

            if (_singleInstanceMutex != null)
            {
                try
                {
                    // ReleaseMutex throws ApplicationException when this thread does not own the
                    // mutex, as in a second instance shutting down. Swallowing it lets Dispose and
                    // base.OnExit still run.
                    _singleInstanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
                _singleInstanceMutex.Dispose();
            }
            base.OnExit(e);
        }

        private static void SignalExistingInstance()
        {
            try
            {
                // If the first instance has not created the event yet, OpenExisting throws and the
                // signal is dropped. This instance still shuts down.
                using (EventWaitHandle activateEvent = EventWaitHandle.OpenExisting(ActivateEventName))
                {
                    activateEvent.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
        }
    }
}
