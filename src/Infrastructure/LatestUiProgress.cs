/*
 * Coalesces frequent progress reports so that only the newest value reaches the handler, at most
 * once per 200 ms timer tick. Report just overwrites the stored value under a lock. Flush, called
 * by a thread-pool timer or directly, takes and clears the value under the same lock and calls the
 * handler outside it. After Dispose, Flush delivers nothing.
 */
using System;
using System.Threading;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// 只保留最新一次进度，按固定间隔交给处理方法；处理方法自行切换到界面线程。
    /// </summary>
    public sealed class LatestUiProgress<T> : IProgress<T>, IDisposable
    {
        private readonly Action<T> _handler;
        private readonly object _sync = new object();
        private readonly Timer _timer;
        private T _latest;
        private bool _hasValue;
        private bool _disposed;

        public LatestUiProgress(Action<T> handler)
        {
            _handler = handler;
            _timer = new Timer(_ => Flush(), null, 200, 200);
        }

        public void Report(T value)
        {
            lock (_sync)
            {
                _latest = value;
                _hasValue = true;
            }
        }

        /// <summary>
        /// 立即交出尚未处理的最新值。
        /// </summary>
        public void Flush()
        {
            T value;
            lock (_sync)
            {
                if (!_hasValue || _disposed) return;
                value = _latest;
                _latest = default(T);
                _hasValue = false;
            }
            _handler(value);
        }

        public void Dispose()
        {
            lock (_sync) _disposed = true;
            _timer.Dispose();
        }
    }
}
