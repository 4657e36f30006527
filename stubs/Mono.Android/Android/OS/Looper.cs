// Stand-in for Android's Looper and Handler (Mono.Android): the phone's main thread is one
// thread that runs posted work in order and is the synchronization context of the code it runs.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        static readonly Lazy<Looper> main = new Lazy<Looper>(() => new Looper("main"));

        [ThreadStatic]
        static Looper current;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public static Looper MainLooper => main.Value;

        public static Looper MyLooper() => current;

        public Thread Thread { get; }

        Looper(string name)
        {
            // The main thread starts only on first use of MainLooper and is a background thread,
            // so the process can end while it runs, unlike Android, whose main thread runs from
            // process start and keeps the process alive.
            Thread = new Thread(Loop) { IsBackground = true, Name = name };
            Thread.Start();
        }

        void Loop()
        {
            current = this;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An app would crash here; the stand-in prints it and goes on.
                    Console.Error.WriteLine("FATAL EXCEPTION: " + Thread.Name + "\n" + e);
                }
            }
        }

        internal void Enqueue(Action action) => queue.Add(action);

        internal bool IsIdle => queue.Count == 0;

        sealed class LooperSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;

            public LooperSynchronizationContext(Looper looper) => this.looper = looper;

            public override void Post(SendOrPostCallback d, object state) => looper.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (MyLooper() == looper)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    looper.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler
    {
        readonly Looper looper;

        public Handler(Looper looper) => this.looper = looper;

        public bool Post(Action action)
        {
            looper.Enqueue(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => looper.Enqueue(action));
            return true;
        }
    }
}
