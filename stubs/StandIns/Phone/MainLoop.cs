// Stand-in for the phone's UI thread: one thread that runs what is posted to it, in order. Device.BeginInvokeOnMainThread
// and the await continuations of code running on it (its SynchronizationContext) come back to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Phone
{
    public static class MainLoop
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;
        static volatile bool busy;

        public static void Start()
        {
            lock (queue)
            {
                if (thread != null) return;
                thread = new Thread(Run) { IsBackground = true, Name = "main" };
                thread.Start();
            }
        }

        public static void Post(Action action)
        {
            Start();
            queue.Add(action);
        }

        /// <summary>Nothing is queued and nothing runs.</summary>
        internal static bool Idle => queue.Count == 0 && !busy;

        /// <summary>Runs the function on the main loop and waits for its result.</summary>
        public static T Invoke<T>(Func<T> function)
        {
            if (Thread.CurrentThread == thread) return function();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(function()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new Context());
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                busy = true;
                // An exception thrown by a posted action is only reported and the loop goes on,
                // whereas on a real phone it would end the app.
                try { action(); }
                catch (Exception e) { Hardware.Report("app error: " + e.GetBaseException().Message); }
                busy = false;
            }
        }

        sealed class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
