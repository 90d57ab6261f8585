// Stand-in for Android.OS: bundles, window tokens and the main looper, the app's one UI thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Android.App;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public void PutString(string key, string value)
        {
            _strings[key] = value;
        }

        public string GetString(string key)
        {
            return _strings.TryGetValue(key, out var value) ? value : null;
        }
    }

    public interface IBinder
    {
    }

    /// <summary>
    /// The main looper: one thread that runs what is posted to it in order, and the
    /// SynchronizationContext of that thread, so awaits in the app resume on it. It counts what is
    /// queued or running and every async void handler still under way, so the host can wait until
    /// the app is idle.
    /// </summary>
    public sealed class Looper : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly object _lock = new object();
        private int _busy;

        public static Looper MainLooper { get; } = new Looper();

        public Thread Thread { get; }

        private Looper()
        {
            Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Host.Crash(e);
                }
                finally
                {
                    OperationCompleted();
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            OperationStarted();
            _queue.Add(() => d(state));
        }

        public override void OperationStarted()
        {
            lock (_lock)
            {
                _busy++;
            }
        }

        public override void OperationCompleted()
        {
            lock (_lock)
            {
                if (--_busy == 0)
                {
                    Monitor.PulseAll(_lock);
                }
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>
        /// Waits until nothing is queued or running and no async void handler is under way.
        /// </summary>
        public void WaitIdle()
        {
            lock (_lock)
            {
                while (_busy > 0)
                {
                    Monitor.Wait(_lock);
                }
            }
        }
    }
}
