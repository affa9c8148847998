/*
 * Throttles requests with sliding windows kept as queues of UTC request times: one queue per shop
 * and one across all shops, both pruned on every check. Under one lock, WaitAsync takes the
 * longest delay demanded by the shop limit, the global limit, a shop cooldown and an optional
 * minimum gap. When no delay is needed it records the request in both queues and returns.
 * Otherwise it sleeps outside the lock and checks again. ApplyShopCooldown can only lengthen a
 * shop's cooldown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// 按滑动时间窗限制请求：每个店铺的额度、全部店铺的总额度、同一店铺两次请求的最小间隔，
    /// 以及店铺收到 429 后的冷却期。
    /// </summary>
    public sealed class ShopRequestRateLimiter
    {
        private readonly int _perShopLimit;
        private readonly int _globalLimit;
        private readonly TimeSpan _window;
        private readonly object _sync = new object();
        private readonly Queue<DateTime> _globalRequests = new Queue<DateTime>();
        private readonly Dictionary<long, Queue<DateTime>> _shopRequests = new Dictionary<long, Queue<DateTime>>();
        private readonly Dictionary<long, DateTime> _cooldownUntil = new Dictionary<long, DateTime>();

        public ShopRequestRateLimiter(int perShopLimit, int globalLimit, TimeSpan window)
        {
            // Limits are at least 1, so a full queue always has an oldest entry to wait for.
            _perShopLimit = Math.Max(1, perShopLimit);
            _globalLimit = Math.Max(1, globalLimit);
            _window = window;
        }

        /// <summary>
        /// 等到可以发出下一次请求并占用一个额度，返回实际等待的时长。每次需要等待前回调一次。
        /// </summary>
        public async Task<TimeSpan> WaitAsync(long shopId, CancellationToken cancellationToken, Action<RequestRateLimitWaitInfo> onWait = null, TimeSpan? minimumInterval = null)
        {
            var waited = TimeSpan.Zero;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RequestRateLimitWaitInfo wait;
                lock (_sync)
                {
                    var now = DateTime.UtcNow;
                    if (!_shopRequests.TryGetValue(shopId, out var shopQueue))
                    {
                        shopQueue = new Queue<DateTime>();
                        _shopRequests[shopId] = shopQueue;
                    }
                    Prune(shopQueue, now);
                    Prune(_globalRequests, now);

                    wait = new RequestRateLimitWaitInfo();
                    var delay = TimeSpan.Zero;
                    // Waiting until the oldest entry leaves the window frees one slot. Example:
                    // limit 2, window 1 s, requests at 0.0 s and 0.4 s, now 0.5 s gives a delay of
                    // 0.0 + 1 - 0.5 = 0.5 s.
                    if (shopQueue.Count >= _perShopLimit)
                    {
                        wait.ShopLimitReached = true;
                        delay = Max(delay, shopQueue.Peek() + _window - now);
                    }
                    if (_globalRequests.Count >= _globalLimit)
                    {
                        wait.GlobalLimitReached = true;
                        delay = Max(delay, _globalRequests.Peek() + _window - now);
                    }
                    if (_cooldownUntil.TryGetValue(shopId, out var until) && until > now)
                    {
                        wait.ShopCooldownActive = true;
                        delay = Max(delay, until - now);
                    }
                    // The newest request of the shop is the last one queued.
                    if (minimumInterval.HasValue && minimumInterval.Value > TimeSpan.Zero && shopQueue.Count > 0)
                    {
                        // Queue offers no direct access to its tail, so the queue is walked to
                        // reach it. Once the window has pruned every entry of the shop, no gap is
                        // enforced, even when minimumInterval is longer than the window.
                        DateTime last = DateTime.MinValue;
                        foreach (var time in shopQueue) last = time;
                        delay = Max(delay, last + minimumInterval.Value - now);
                    }

                    if (delay <= TimeSpan.Zero)
                    {
                        // The slot is taken inside the same lock as the check, so two concurrent
                        // callers cannot both claim the last free slot.
                        shopQueue.Enqueue(now);
                        _globalRequests.Enqueue(now);
                        return waited;
                    }
                    // Task.Delay drops a part below one millisecond; rounding up keeps the loop from spinning.
                    wait.Delay = TimeSpan.FromMilliseconds(Math.Ceiling(delay.TotalMilliseconds));
                }

                // The callback and the sleep run outside the lock so callers for other shops are
                // not held up. After waking, every limit is checked again because other callers
                // may have taken the slot in the meantime.
                onWait?.Invoke(wait);
                await Task.Delay(wait.Delay, cancellationToken).ConfigureAwait(false);
                waited += wait.Delay;
            }
        }

        /// <summary>
        /// 让店铺在给定时长内不再发出请求；已有更长的冷却期时保持不变。
        /// </summary>
        public void ApplyShopCooldown(long shopId, TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero) return;
            lock (_sync)
            {
                // Example: an existing cooldown ending in 10 s is kept when a 5 s cooldown is
                // applied, but is replaced by a 30 s one.
                var until = DateTime.UtcNow + duration;
                if (!_cooldownUntil.TryGetValue(shopId, out var current) || current < until)
                    _cooldownUntil[shopId] = until;
            }
        }

        private void Prune(Queue<DateTime> queue, DateTime now)
        {
            while (queue.Count > 0 && queue.Peek() + _window <= now) queue.Dequeue();
        }

        private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
    }

    /// <summary>
    /// The reasons for and length of one wait, passed to the WaitAsync callback. Several flags can
    /// be set together, and Delay is a whole number of milliseconds.
    /// </summary>
    public sealed class RequestRateLimitWaitInfo
    {
        public bool ShopLimitReached { get; set; }
        public bool GlobalLimitReached { get; set; }
        public bool ShopCooldownActive { get; set; }
        public TimeSpan Delay { get; set; }
    }
}
