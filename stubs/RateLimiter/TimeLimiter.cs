// Stand-in for the NuGet packages RateLimiter and ComposableAsync.Core, which are not served here.
// It holds only what clsSellingPartner calls: TimeLimiter.GetFromMaxCountByInterval and the
// GetAwaiter extension that makes "await limiter;" compile. At most maxCount awaits pass in any
// interval; a later one waits until the oldest of them is one interval old.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RateLimiter;

namespace RateLimiter
{
    /// <summary>
    /// No check is made on maxCount or interval here; the RateLimiter package rejects a count or
    /// interval that is not positive.
    /// </summary>
    public class TimeLimiter
    {
        private readonly int maxCount;
        private readonly TimeSpan interval;
        private readonly Queue<TimeSpan> passed = new Queue<TimeSpan>();
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly Stopwatch clock = Stopwatch.StartNew();

        private TimeLimiter(int _maxcount, TimeSpan _interval)
        {
            maxCount = _maxcount;
            interval = _interval;
        }

        public static TimeLimiter GetFromMaxCountByInterval(int maxCount, TimeSpan interval)
        {
            return new TimeLimiter(maxCount, interval);
        }

        internal async Task WaitAsync()
        {
            await gate.WaitAsync();
            try
            {
                if (passed.Count >= maxCount)
                {
                    TimeSpan wait = passed.Dequeue() + interval - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait);
                    }
                }
                passed.Enqueue(clock.Elapsed);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}

namespace ComposableAsync
{
    public static class DispatcherExtension
    {
        public static TaskAwaiter GetAwaiter(this TimeLimiter limiter)
        {
            return limiter.WaitAsync().GetAwaiter();
        }
    }
}
