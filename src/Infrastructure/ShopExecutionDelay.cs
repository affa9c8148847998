/*
 * Pauses between shops for the configured shop interval and logs the wait first. A null settings
 * object or an interval of zero or less returns at once without logging. Cancellation ends the
 * wait by throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// 逐店处理时，在两家店铺之间按设置的店铺间隔暂停。
    /// </summary>
    public static class ShopExecutionDelay
    {
        public static async Task WaitAsync(CheckSettings settings, IProgress<OperationLogEntry> log, string shopName, CancellationToken cancellationToken)
        {
            var seconds = settings == null ? 0 : settings.ShopIntervalSeconds;
            if (seconds <= 0) return;
            OperationLogReporter.Info(log, "店铺间隔", "等待 " + seconds + " 秒后处理下一家店铺。", shopName);
            await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken).ConfigureAwait(false);
        }
    }
}
