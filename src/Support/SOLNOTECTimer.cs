using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls an action once after the given seconds, or every given seconds when repeat is set; runNow also calls
    /// it at once.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer timer;

        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool runNow)
        {
            TimeSpan period = TimeSpan.FromSeconds(seconds);
            timer = new Timer(_ => action(), null, runNow ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// Calls onTimedout every given seconds until disposed.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;
        private SOLNOTECTimer timer;

        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start(seconds:{seconds})");
            timer?.Dispose();
            timer = new SOLNOTECTimer(timedout, seconds, true, false);
        }

        private void timedout()
        {
            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECPolling", e);
            }
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
