/*
 * Timer callbacks for SOLNOTECAnalog's ramp and step modes. Each callback takes the owner's sync
 * lock and skips a tick whose token no longer equals owner.timerToken. It then changes the value,
 * stops the timer when done, and calls owner.notify only after the lock is released, so listeners
 * never run while holding it.
 */
using System;
using System.Timers;

namespace SOLNOTEC.Support
{
    public delegate void SOLNOTECAnalogChanged(ushort value);

    public partial class SOLNOTECAnalog
    {
        private sealed partial class RampState
        {
            /// <summary>Moves stepCount counts toward the target each tick and stops there.</summary>
            public void onElapsed(object sender, ElapsedEventArgs e)
            {
                lock (owner.sync)
                {
                    if (token != owner.timerToken) return;
                    int current = owner.currentValue;
                    // For example, current 100, stepCount 30 and target 150 give 130 and then 150,
                    // at which point the timer stops. The clamp keeps the value from overshooting
                    // the target.
                    int next = increasing ? Math.Min(current + stepCount, target) : Math.Max(current - stepCount, target);
                    owner.setValue((ushort)next);
                    if (next == target) owner.stopTimer();
                }
                owner.notify();
            }
        }

        private sealed partial class StepState
        {
            /// <summary>Steps once more; after the first wait of startTimer, repeats every incrementTimer ms.</summary>
            public void onElapsed(object sender, ElapsedEventArgs e)
            {
                lock (owner.sync)
                {
                    if (token != owner.timerToken) return;
                    // The first tick is one-shot after startTimer. It switches the timer to
                    // auto-reset every incrementTimer ms, with a floor of 1 ms, and later ticks
                    // skip this branch. When stepOnce reports false, the timer is stopped.
                    if (!owner.stepOnce(press)) owner.stopTimer();
                    else if (!owner.timer.AutoReset)
                    {
                        owner.timer.AutoReset = true;
                        owner.timer.Interval = Math.Max((int)owner.incrementTimer, 1);
                        owner.timer.Start();
                    }
                }
                owner.notify();
            }
        }
    }
}
