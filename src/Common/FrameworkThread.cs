/*
 * Base for a restartable background worker: StartThread runs OnThreadStart on a new background
 * thread, and StopThread sets ThreadAborting, wakes Sleep through stopEvent, runs OnThreadStop and
 * joins. A subclass that loops on ThreadAborting and waits only through Sleep ends promptly on a
 * stop. Both calls share one lock.
 */
using System.Threading;

namespace Torritix.Client.Framework.Common
{
    /// <summary>A background thread that runs OnThreadStart and can be stopped and started again.</summary>
    public abstract class FrameworkThread
    {
        private readonly string name;
        private readonly ManualResetEvent stopEvent = new(false);
        private readonly object sync = new();
        private Thread thread;
        private volatile bool threadAborting;

        protected FrameworkThread(string name)
        {
            this.name = name;
        }

        public Log Log { get; set; }

        protected bool ThreadAborting
        {
            get => threadAborting;
            set => threadAborting = value;
        }

        public void StartThread()
        {
            lock (sync)
            {
                // A thread that is still running is left alone, while one that has ended is
                // replaced, so a start after a natural end works.
                if (thread?.IsAlive == true)
                {
                    return;
                }

                // The flag and the event are reset before the new thread starts, so it does not
                // see the previous stop.
                ThreadAborting = false;
                stopEvent.Reset();
                thread = new Thread(OnThreadStart) { Name = name, IsBackground = true };
                thread.Start();
            }
        }

        /// <summary>Waits for the thread to end unless called on it; a second stop does nothing.</summary>
        public void StopThread()
        {
            lock (sync)
            {
                if (thread == null)
                {
                    return;
                }

                ThreadAborting = true;
                stopEvent.Set();
                OnThreadStop();
                // A thread joining itself would never return, so a stop made from inside
                // OnThreadStart skips the wait.
                if (thread != Thread.CurrentThread)
                {
                    thread.Join();
                }

                thread = null;
            }
        }

        /// <summary>Sleeps, cut short by a stop.</summary>
        protected void Sleep(int milliseconds)
        {
            stopEvent.WaitOne(milliseconds);
        }

        protected abstract void OnThreadStart();

        protected virtual void OnThreadStop()
        {
        }
    }
}
