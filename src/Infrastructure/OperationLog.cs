/*
 * Defines the log entry passed through IProgress, plus four helpers that stamp an entry with the
 * local time and a level and report it. Every helper funnels into one private method, so a caller
 * can pass null as the log to switch logging off. Shop name and offer id are optional, and the
 * buffered text-box log prints them only when they are not blank.
 */
using System;
using JALNENIA.Prohibited.Check.Models;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// 一条操作日志。
    /// </summary>
    public sealed class OperationLogEntry
    {
        /// <summary>
        /// Local time, set by the reporter when the entry is created rather than when it is shown.
        /// </summary>
        public DateTime Time { get; set; }
        public OperationLogLevel Level { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string ShopName { get; set; }
        public string OfferId { get; set; }
    }

    /// <summary>
    /// 写日志的统一入口；log 为 null 时什么也不做。
    /// </summary>
    public static class OperationLogReporter
    {
        public static void Info(IProgress<OperationLogEntry> log, string category, string message, string shopName = null, string offerId = null)
            => Report(log, OperationLogLevel.Information, category, message, shopName, offerId);

        public static void Success(IProgress<OperationLogEntry> log, string category, string message, string shopName = null, string offerId = null)
            => Report(log, OperationLogLevel.Success, category, message, shopName, offerId);

        public static void Warning(IProgress<OperationLogEntry> log, string category, string message, string shopName = null, string offerId = null)
            => Report(log, OperationLogLevel.Warning, category, message, shopName, offerId);

        public static void Error(IProgress<OperationLogEntry> log, string category, string message, string shopName = null, string offerId = null)
            => Report(log, OperationLogLevel.Error, category, message, shopName, offerId);

        private static void Report(IProgress<OperationLogEntry> log, OperationLogLevel level, string category, string message, string shopName, string offerId)
        {
            // Report runs on the caller's thread. Any move to the UI thread is left to the
            // IProgress implementation, such as the buffered text-box log's queue.
            log?.Report(new OperationLogEntry
            {
                Time = DateTime.Now,
                Level = level,
                Category = category,
                Message = message,
                ShopName = shopName,
                OfferId = offerId
            });
        }
    }
}
