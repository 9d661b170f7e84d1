using System;
using System.Threading;
using System.Threading.Tasks;

namespace Canopy
{
    public class TaskRunner
    {
        // نمونه‌ی تنها (Lazy<T> امن است)
        private static readonly Lazy<TaskRunner> instance = new Lazy<TaskRunner>(() => new TaskRunner());
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so one instance is built on the first
        /// call.
        /// </summary>
        public static TaskRunner GetInstance() => instance.Value;

        // کنترل عدم‌همروندی
        private readonly object syncRoot = new();          // قفل ساده
        private Task runningTask;                    // تسک در حال اجرا
        private CancellationTokenSource cancellationSource; // CTS تسک جاری

        private Action<CancellationToken> callback; // پشت‌صحنه‌ی تابع تو

        private TaskRunner() { }

        /// <summary>
        /// یک تابع با پشتیبانی لغو ارائه کن.
        /// </summary>
        public void Start(Action<CancellationToken> e)
        {
            lock (syncRoot)
            {
                // Only one run at a time is allowed. A Start during an active run is dropped, not
                // queued, and its action is discarded.
                if (runningTask != null && !runningTask.IsCompleted)
                {
                    // یک تسک داریم: اجرای جدید را رد کن
                    Console.WriteLine(App.Resources.StringTable2.GetString0());
                    return;
                }

                // شروع تسک جدید
                cancellationSource = new CancellationTokenSource();
                // Each run gets a fresh source, so a Cancel aimed at an earlier run never reaches
                // this one.
                var token = cancellationSource.Token;
                // callback is replaced only when no run is active, so RunCallback invokes the
                // action passed to this Start.
                callback = e;

                // Passing the token means that if it is cancelled before the task starts, the
                // callback never runs and the task ends Canceled.
                runningTask = Task.Run(() => RunCallback(token), token);
            }
        }

        /// <summary>
        /// درخواست لغوِ اجرای جاری
        /// </summary>
        public void Cancel()
        {
            lock (syncRoot)
            {
                // Cancelling after a run has finished affects nothing, since the next Start
                // creates a new source.
                if (cancellationSource != null)
                {
                    cancellationSource.Cancel();   // تابع تو باید مکرر token.ThrowIfCancellationRequested() را صدا بزند
                }
            }
        }

        // پوششِ اجراکننده
        private void RunCallback(CancellationToken e)
        {
            // اگر فراخواننده callback دارد اینجا اجرا کن
            callback?.Invoke(e);
        }
    }
}
