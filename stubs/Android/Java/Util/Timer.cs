// Stand-in for Mono.Android (the Android device's framework): Java.Util Timer and TimerTask.
using System.Threading;

namespace Java.Util
{
    /// <summary>A task a Timer runs; Run is called on the timer's own thread.</summary>
    public abstract class TimerTask : Java.Lang.Object
    {
        protected TimerTask() { }
        public abstract void Run();
    }

    /// <summary>Runs each scheduled task on a background timer thread, with fixed delay between runs, as java.util.Timer.</summary>
    public class Timer : Java.Lang.Object
    {
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public void Schedule(TimerTask task, long delay, long period)
        {
            CancellationToken token = _cancel.Token;
            Thread thread = new Thread(() =>
            {
                if (token.WaitHandle.WaitOne((int)delay)) return;
                while (!token.IsCancellationRequested)
                {
                    try { task.Run(); }
                    catch (System.Exception ex)
                    {   // java.util.Timer: an exception in a task ends the timer
                        Android.App.DeviceHost.Say("crash: timer task " + ex);
                        _cancel.Cancel();
                        return;
                    }
                    if (token.WaitHandle.WaitOne((int)period)) return;
                }
            }) { IsBackground = true, Name = "Timer-" + task.GetType().Name };
            thread.Start();
        }

        public void Cancel() => _cancel.Cancel();
    }
}
