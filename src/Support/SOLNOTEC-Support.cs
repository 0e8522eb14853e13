/*
 * Holds shared helpers. SOLNOTECAnalog is a thread-safe level that steps while raise or lower is
 * held, ramps to a target on a timer, and reports each change through onAnalog. SOLNOTECCopy maps
 * between strings and bytes one char per byte and expands \xHH escapes. SOLNOTECDump formats bytes
 * as hex text. In SOLNOTECAnalog, currentValue, changeCount and the timer are guarded by sync.
 * onAnalog is always invoked outside that lock, through notify.
 */
using System;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.Support
{
    public partial class SOLNOTECAnalog : IDisposable
    {
        public Action<string, Exception> onException;
        public const ushort Crestron0Percent = 0;
        /// <summary>
        /// 658 per percent; 99 × 658 equals the 99% constant, 65142.
        /// </summary>
        public const ushort Crestron1Percent = 658;
        public const ushort Crestron99Percent = 65142;
        public const ushort Crestron100Percent = 65535;
        private ushort currentValue;
        private Timer timer;
        /// <summary>
        /// stopTimer increments timerToken, so a token copied into a state object stops matching
        /// once that timer is replaced or stopped.
        /// </summary>
        private int timerToken;
        /// <summary>
        /// changeCount counts every setValue and notifiedCount the last count reported; notify
        /// publishes until they are equal.
        /// </summary>
        private int changeCount;
        private int notifiedCount;
        /// <summary>
        /// Set to 1 while one thread is delivering onAnalog events, so deliveries never overlap.
        /// </summary>
        private int notifying;
        private readonly object sync = new object();

        public SOLNOTECAnalog()
        {
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        /// <summary>
        /// Handlers run outside the lock; an exception from one goes to onException and does not
        /// stop delivery.
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog;

        public ushort Min { get; set; }

        public ushort Max { get; set; }

        public ushort incrementTimer { get; set; }

        public ushort startTimer { get; set; }

        public ushort uShortValue
        {
            get
            {
                lock (sync)
                {
                    return currentValue;
                }
            }
            set
            {
                lock (sync)
                {
                    currentValue = value;
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0}: value:{1}", base.ToString(), uShortValue);
        }

        /// <summary>
        /// Press starts stepping upward; release stops any timer, including a ramp in progress.
        /// </summary>
        public void Raise(bool press)
        {
            if (press)
            {
                startStep(true);
                return;
            }
            Stop();
        }

        public void Lower(bool press)
        {
            if (press)
            {
                startStep(false);
                return;
            }
            Stop();
        }

        /// <summary>
        /// Sets the value without stopping a running step or ramp timer, then reports it.
        /// </summary>
        public void updateAnalog(ushort analog)
        {
            lock (sync)
            {
                setValue(analog);
            }
            notify();
        }

        public void Stop()
        {
            lock (sync)
            {
                stopTimer();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Any step or ramp already running is stopped first. A ramp that needs no change sets the
        /// value at once and notifies.
        /// </summary>
        public void Ramp(ushort target)
        {
            RampState state = new RampState();
            state.owner = this;
            state.target = target;
            lock (sync)
            {
                stopTimer();
                ushort current = currentValue;
                if (state.target != current)
                {
                    // The move is spread over about 2000 ms, with ticks at least 150 ms apart. A
                    // difference of 10 gives 200 ms per tick with stepCount 1. A difference of 50
                    // gives 40 ms, raised to 150 ms with stepCount round(3.75) + 1 = 5.
                    double interval = 2000d / Math.Abs(state.target - current);
                    state.stepCount = 1;
                    if (interval < 150d)
                    {
                        state.stepCount = (int)Math.Round(150d / interval) + 1;
                        interval = 150d;
                    }
                    state.increasing = state.target > current;
                    // The token is taken after stopTimer has incremented it, so it matches only
                    // this timer.
                    state.token = timerToken;
                    timer = new Timer(interval) { AutoReset = true };
                    timer.Elapsed += state.onElapsed;
                    timer.Start();
                    return;
                }
                setValue(state.target);
            }
            notify();
        }

        public static ushort ToCrestron(int percentage)
        {
            if (percentage <= 0) return Crestron0Percent;
            if (percentage >= 100) return Crestron100Percent;
            // 50 becomes 50 × 658 = 32900; values outside 0 to 100 are clamped to the two ends.
            return (ushort)(percentage * Crestron1Percent);
        }

        public static ushort FromCrestron(ushort percentage)
        {
            if (percentage == Crestron100Percent) return 100;
            // Rounds to the nearest percent: 32900 / 658 + 0.5 = 50.5, truncated to 50.
            return (ushort)(percentage / (float)Crestron1Percent + 0.5f);
        }

        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            // Equal input bounds would make the divisor zero, so outLow is returned. Otherwise, 5
            // on 0..10 mapped to 0..100 gives 50.
            if (inHigh == inLow) return outLow;
            return (short)((float)(value - inLow) / (inHigh - inLow) * (outHigh - outLow) + outLow);
        }

        /// <summary>
        /// Bounded by Min and Max, not by the 0 to 65535 range; at Max the value is returned
        /// unchanged.
        /// </summary>
        public ushort IncrementCrestron(ushort percentage)
        {
            if (percentage < Max) percentage++;
            return percentage;
        }

        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min) percentage--;
            return percentage;
        }

        private void startStep(bool press)
        {
            StepState state = new StepState();
            state.owner = this;
            state.press = press;
            lock (sync)
            {
                stopTimer();
                // The first step applies immediately. The repeat timer starts only if another step
                // is still possible, fires once after startTimer ms (at least 1), and does not
                // repeat by itself.
                if (stepOnce(state.press))
                {
                    state.token = timerToken;
                    timer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                    timer.Elapsed += state.onElapsed;
                    timer.Start();
                }
            }
            notify();
        }

        /// <summary>
        /// Moves one unit toward Max or Min and returns whether there is room for another step.
        /// With Max 100, stepping up from 99 gives 100 and returns false.
        /// </summary>
        private bool stepOnce(bool up)
        {
            ushort current = currentValue;
            ushort next;
            if (up) next = current < Max ? (ushort)(current + 1) : Max;
            else next = current > Min ? (ushort)(current - 1) : Min;
            setValue(next);
            return up ? next < Max : next > Min;
        }

        private void setValue(ushort value)
        {
            currentValue = value;
            // Every assignment counts as a change, even one to the same value, so notify reports
            // it.
            changeCount++;
        }

        private void stopTimer()
        {
            timerToken++;
            if (timer == null) return;
            timer.Stop();
            timer.Dispose();
            timer = null;
        }

        /// <summary>
        /// A caller that finds another delivery running returns at once; the running loop reports
        /// its change. After the flag is cleared the counts are checked again, and a change made in
        /// that gap is picked up by looping.
        /// </summary>
        private void notify()
        {
            while (true)
            {
                if (Interlocked.CompareExchange(ref notifying, 1, 0) != 0) return;
                try
                {
                    while (true)
                    {
                        ushort value;
                        lock (sync)
                        {
                            if (changeCount == notifiedCount) break;
                            notifiedCount = changeCount;
                            // Only the latest value is sent: several changes made between two
                            // passes produce one event.
                            value = currentValue;
                        }
                        try
                        {
                            onAnalog?.Invoke(value);
                        }
                        catch (Exception e)
                        {
                            onException?.Invoke("onAnalog", e);
                        }
                    }
                }
                finally
                {
                    Volatile.Write(ref notifying, 0);
                }
                lock (sync)
                {
                    if (changeCount == notifiedCount) return;
                }
            }
        }

        private sealed partial class RampState
        {
            public SOLNOTECAnalog owner;
            public ushort target;
            public int token;
            public bool increasing;
            public int stepCount;
        }

        private sealed partial class StepState
        {
            public SOLNOTECAnalog owner;
            public bool press;
            public int token;
        }
    }

    public static class SOLNOTECCopy
    {
        /// <summary>
        /// Each byte becomes the char with the same code, 0 to 255; null gives an empty string.
        /// </summary>
        public static string BytesToString(byte[] data)
        {
            if (data == null) return string.Empty;
            char[] chars = new char[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                chars[i] = (char)data[i];
            }
            return new string(chars);
        }

        public static byte[] StringToBytes(string data)
        {
            if (data == null) return new byte[0];
            byte[] bytes = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Chars above 255 keep only their low byte when cast.
                bytes[i] = (byte)data[i];
            }
            return bytes;
        }

        public static string ToBinaryString(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            StringBuilder result = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                // The i + 3 check guarantees two hex digits exist. "a\x0Db" becomes 'a', char 13,
                // 'b'. An escape with a non-hex digit, such as "\xZ1", is copied through
                // literally.
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                {
                    int high = hexValue(input[i + 2]);
                    int low = hexValue(input[i + 3]);
                    if (high >= 0 && low >= 0)
                    {
                        result.Append((char)(high << 4 | low));
                        i += 3;
                        continue;
                    }
                }
                result.Append(input[i]);
            }
            return result.ToString();
        }

        private static int hexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }

    public static class SOLNOTECDump
    {
        public static string Hex(string lead, string data)
        {
            return Hex(lead, SOLNOTECCopy.StringToBytes(data));
        }

        public static string Hex(string lead, byte[] data)
        {
            if (lead == null) lead = string.Empty;
            if (data == null || data.Length == 0) return lead;
            // 20 bytes per line: 21 bytes take 2 lines. The capacity allows 3 chars per byte plus
            // 2 per line break.
            int lines = (data.Length + 20 - 1) / 20;
            StringBuilder result = new StringBuilder(lead.Length + data.Length * 3 + lines * 2);
            result.Append(lead);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    // Byte 20 starts a new line after a CRLF with no leading space; other bytes
                    // are space separated. With lead "rx: ", {0x01, 0xAB} gives "rx: 01 AB".
                    if (i % 20 == 0) result.Append("\r\n");
                    else result.Append(' ');
                }
                result.Append(data[i].ToString("X2"));
            }
            return result.ToString();
        }
    }
}
