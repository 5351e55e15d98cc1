/*
 * Lets the main window close only after the model has shut down. The first Request starts the
 * shutdown once; when it ends, successfully or not, dispose and close run through the dispatcher
 * with Ready set, so the close that follows goes through. Requests while one is pending are
 * ignored.
 */
using System;
using System.Threading.Tasks;

namespace Tortetix.Windows
{
    public sealed class WindowCloseCoordinator
    {
        public bool Ready { get; private set; }
        public bool Pending { get; private set; }

        public void Request(Func<Task> shutdownAsync, Action dispose, Action<Action> dispatch, Action close)
        {
            if (Ready || Pending) return;
            Pending = true;
            Task shutdown;
            try { shutdown = shutdownAsync(); }
            catch (Exception exception) { shutdown = Task.FromException(exception); }
            shutdown.ContinueWith(finished =>
            {
                // Reading the exception marks it observed; the window closes either way.
                GC.KeepAlive(finished.Exception);
                dispatch(() =>
                {
                    dispose();
                    Ready = true;
                    Pending = false;
                    close();
                });
            }, TaskScheduler.Default);
        }
    }
}
