// Stand-in for Silverlight's System.Windows.Threading: the UI thread's queue.
using System.Collections.Concurrent;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>
        /// Queues the action for the UI thread and returns at once; it never runs inline.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            this.queue.Add(a);
        }

        /// <summary>
        /// Runs the queued actions on the calling thread until done answers true, or until the
        /// timeout passes with nothing queued; returns done's last answer.
        /// </summary>
        internal bool Run(Func<bool> done, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            Action action;
            while (!done())
            {
                TimeSpan left = end - DateTime.UtcNow;
                if (!this.queue.TryTake(out action, left > TimeSpan.Zero ? left : TimeSpan.Zero))
                {
                    return false;
                }

                action();
            }

            return true;
        }
    }
}
