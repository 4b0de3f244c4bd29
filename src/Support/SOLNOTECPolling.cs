using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout at a fixed interval on a background thread, or once on demand.
    /// Calls never overlap: a tick that comes while a call is still running is skipped.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;

        /// <summary>
        /// The smallest interval allowed, in seconds.
        /// </summary>
        public int minimum = 1;

        private readonly object gate = new object();
        private readonly Timer timer;
        private int queued;                 //1 while a PollNow call waits to run.
        private volatile bool disposed;

        public SOLNOTECPolling()
        {
            timer = new Timer(tick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Calls onTimedout every max(pSeconds, minimum) seconds, the first time one interval from now.
        /// Starting again while running re-arms the timer.
        /// </summary>
        public void Start(int pSeconds)
        {
            int seconds = Math.Max(pSeconds, minimum);
            onConsole?.Invoke($"{GetType()}: Start: every {seconds} s");

            if (disposed)
            {
                return;
            }

            timer.Change(seconds * 1000, seconds * 1000);
        }

        /// <summary>
        /// Stops the timer; a call already running finishes.
        /// </summary>
        public void Stop()
        {
            onConsole?.Invoke($"{GetType()}: Stop");

            if (disposed)
            {
                return;
            }

            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Runs onTimedout soon on a background thread, started or not. A running call is waited for;
        /// several requests made before the call starts make one call.
        /// </summary>
        public void PollNow()
        {
            onConsole?.Invoke($"{GetType()}: PollNow");

            if (disposed || Interlocked.Exchange(ref queued, 1) == 1)
            {
                return;
            }

            Task.Run(() =>
            {
                lock (gate)
                {
                    Interlocked.Exchange(ref queued, 0);
                    call();
                }
            });
        }

        public void Dispose()
        {
            onConsole?.Invoke($"{GetType()}: Dispose");

            disposed = true;
            timer.Dispose();
        }

        private void tick(object pState)
        {
            if (!Monitor.TryEnter(gate))
            {
                return;
            }

            try
            {
                call();
            }
            finally
            {
                Monitor.Exit(gate);
            }
        }

        private void call()
        {
            if (disposed)
            {
                return;
            }

            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onConsole?.Invoke($"{GetType()}: onTimedout: {ex}");
            }
        }
    }
}
