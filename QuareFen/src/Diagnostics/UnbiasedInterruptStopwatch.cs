/*
 * A timer with the same surface as Stopwatch, built on the unbiased interrupt time, which leaves
 * out periods the system spent asleep or hibernating. Start records a timestamp and Stop adds the
 * finished segment to an accumulated total. While running, Elapsed adds the open segment on top of
 * that total. Timestamps are in 100-nanosecond units, the same as TimeSpan ticks, so no scaling is
 * needed.
 */
using System;
using System.Runtime.InteropServices;

namespace Quarefen.Diagnostics
{
    public class UnbiasedInterruptStopwatch
    {
        private ulong startTime;
        private ulong elapsedTime;
        private bool isRunning;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);

        public TimeSpan Elapsed
        {
            get
            {
                ulong currentTimestamp = 0;
                if (isRunning)
                {
                    currentTimestamp = GetTimestamp();
                    // Example: 5,000,000 ticks accumulated plus 10,000,000 since Start gives 1.5
                    // seconds.
                    return TimeSpan.FromTicks((long)(elapsedTime + (currentTimestamp - startTime)));
                }
                return TimeSpan.FromTicks((long)elapsedTime);
            }
        }
        /// <summary>
        /// Integer division truncates, so 15,999 ticks report as 1 millisecond.
        /// </summary>
        public long ElapsedMilliseconds => Elapsed.Ticks / TimeSpan.TicksPerMillisecond;
        public long ElapsedTicks => Elapsed.Ticks;
        public bool IsRunning => isRunning;
        public static long Frequency => TimeSpan.TicksPerSecond;
        public static bool IsHighResolution => true;

        public void Start()
        {
            // A second Start while running is ignored and keeps the original start timestamp.
            if (!isRunning)
            {
                startTime = GetTimestamp();
                isRunning = true;
            }
        }

        public void Stop()
        {
            if (isRunning)
            {
                ulong endTime = GetTimestamp();
                elapsedTime += (endTime - startTime);
                isRunning = false;
            }
        }

        /// <summary>
        /// Clears the total and also stops, which Restart relies on to begin again from zero.
        /// </summary>
        public void Reset()
        {
            elapsedTime = 0;
            startTime = 0;
            isRunning = false;
        }

        public void Restart()
        {
            Reset();
            Start();
        }

        public static UnbiasedInterruptStopwatch StartNew()
        {
            var stopwatch = new UnbiasedInterruptStopwatch();
            stopwatch.Start();
            return stopwatch;
        }

        public static ulong GetTimestamp()
        {
            ulong unbiasedTime;
            QueryUnbiasedInterruptTime(out unbiasedTime);
            return unbiasedTime;
        }
    }
}
