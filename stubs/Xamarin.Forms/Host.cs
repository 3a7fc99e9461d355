// Stand-in for Xamarin.Forms: the main thread loop and the user's side of dialogs, driven by the launcher or a test.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    /// <summary>A dialog the app shows; whoever drives the host answers it.</summary>
    public class HostDialog
    {
        public string Kind;
        public string Title;
        public string Message;
        public List<string> Choices = new List<string>();
        public string Cancel;
        public bool TakesText;
        public string Placeholder;
        public string InitialValue;
        readonly TaskCompletionSource<string> result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<string> Result => result.Task;

        /// <summary>Picks a choice (or, for a prompt, types the text and accepts it). Null cancels.</summary>
        public void Answer(string text)
        {
            Host.Close(this);
            result.TrySetResult(text);
        }

        public override string ToString()
        {
            var s = $"[{Kind}] {Title}";
            if (!string.IsNullOrEmpty(Message))
                s += " - " + Message;
            if (TakesText)
                s += $" (answer TEXT{(string.IsNullOrEmpty(Placeholder) ? "" : ", " + Placeholder)})";
            if (Choices.Count > 0)
                s += " choices: " + string.Join(" | ", Choices);
            return s;
        }
    }

    /// <summary>The phone's main thread, its timers, the open dialogs and the notices (toasts, shares) the user sees.</summary>
    public static class Host
    {
        static readonly object gate = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<(DateTime due, TimeSpan interval, Func<bool> tick)> timers = new List<(DateTime, TimeSpan, Func<bool>)>();
        static readonly List<HostDialog> dialogs = new List<HostDialog>();
        static readonly List<string> notices = new List<string>();
        static Thread mainThread;
        static readonly AutoResetEvent wake = new AutoResetEvent(false);

        public static TargetIdiom Idiom = TargetIdiom.Phone;

        /// <summary>Raised on the main thread after every processed step; the platform creates renderers here.</summary>
        public static event Action Stepped;

        public static bool IsMainThread => mainThread == null || Thread.CurrentThread == mainThread;

        /// <summary>Makes the calling thread the main thread.</summary>
        public static void AttachMainThread()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext());
        }

        public static void Post(Action action)
        {
            lock (gate)
                queue.Enqueue(action);
            wake.Set();
        }

        public static void StartTimer(TimeSpan interval, Func<bool> tick)
        {
            lock (gate)
                timers.Add((DateTime.UtcNow + interval, interval, tick));
            wake.Set();
        }

        /// <summary>Runs queued work and due timers until nothing is left to do now.</summary>
        public static void RunPending()
        {
            int rounds = 0;
            while (RunOne() && rounds++ < 100000)
            {
            }
            Stepped?.Invoke();
        }

        /// <summary>Runs the loop for a while, as time passes on the phone.</summary>
        public static void Run(TimeSpan duration)
        {
            var end = DateTime.UtcNow + duration;
            while (true)
            {
                RunPending();
                var now = DateTime.UtcNow;
                if (now >= end)
                    break;
                var next = end;
                lock (gate)
                {
                    foreach (var t in timers)
                        if (t.due < next)
                            next = t.due;
                }
                var wait = next - now;
                if (wait > TimeSpan.Zero)
                    wake.WaitOne(wait > TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : wait);
            }
        }

        /// <summary>Runs the loop until the condition holds or the time is up.</summary>

        static bool RunOne()
        {
            Action action = null;
            Func<bool> tick = null;
            TimeSpan interval = TimeSpan.Zero;
            lock (gate)
            {
                if (queue.Count > 0)
                    action = queue.Dequeue();
                else
                {
                    var now = DateTime.UtcNow;
                    int i = timers.FindIndex(t => t.due <= now);
                    if (i >= 0)
                    {
                        tick = timers[i].tick;
                        interval = timers[i].interval;
                        timers.RemoveAt(i);
                    }
                }
            }
            if (action != null)
            {
                Invoke(action);
                return true;
            }
            if (tick != null)
            {
                bool again = false;
                Invoke(() => again = tick());
                if (again)
                    StartTimer(interval, tick);
                return true;
            }
            return false;
        }

        static void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Notice("exception: " + e.GetType().Name + ": " + e.Message);
                Trace.WriteLine(e.ToString());
                UnhandledException?.Invoke(e);
            }
        }

        /// <summary>An exception the app let escape on the main thread (a crash on a phone).</summary>
        public static event Action<Exception> UnhandledException;

        public static IReadOnlyList<HostDialog> Dialogs
        {
            get
            {
                lock (gate)
                    return dialogs.ToList();
            }
        }

        public static Task<string> Show(HostDialog dialog)
        {
            lock (gate)
                dialogs.Add(dialog);
            return dialog.Result;
        }

        internal static void Close(HostDialog dialog)
        {
            lock (gate)
                dialogs.Remove(dialog);
        }

        /// <summary>A line the user sees once (a toast, a share sheet, ...).</summary>
        public static void Notice(string line)
        {
            lock (gate)
                notices.Add(line);
        }

        public static List<string> TakeNotices()
        {
            lock (gate)
            {
                var copy = notices.ToList();
                notices.Clear();
                return copy;
            }
        }

        /// <summary>Forgets everything of a previous run (tests start the app more than once in one process).</summary>
        public static void Reset()
        {
            lock (gate)
            {
                queue.Clear();
                timers.Clear();
                dialogs.Clear();
                notices.Clear();
            }
            Idiom = TargetIdiom.Phone;
            MessagingCenter.Reset();
            DependencyService.Reset();
            Application.Current = null;
        }

        class HostSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Host.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                    d(state);
                else
                {
                    using (var done = new ManualResetEventSlim())
                    {
                        Host.Post(() => { try { d(state); } finally { done.Set(); } });
                        done.Wait();
                    }
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
