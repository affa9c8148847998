/*
 * Shows operation log entries in a rich text box without blocking the threads that produce them.
 * Report only enqueues, so workers can call it. A Forms timer started in the constructor fires on
 * the UI thread every 200 ms and drains the whole queue, appending each entry as one colored line
 * and scrolling to the end. Clear empties both the queue and the box. Dispose stops the timer, and
 * entries still queued after that are not written.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Models;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// Report 可以来自任意线程；日志先进入队列，由界面线程的定时器成批写入文本框。
    /// 必须在界面线程上创建。
    /// </summary>
    public sealed class BufferedOperationLog : IProgress<OperationLogEntry>, IDisposable
    {
        private readonly RichTextBox _box;
        private readonly ConcurrentQueue<OperationLogEntry> _pending = new ConcurrentQueue<OperationLogEntry>();
        private readonly Timer _timer;

        public BufferedOperationLog(RichTextBox box)
        {
            _box = box;
            _timer = new Timer { Interval = 200 };
            // A Forms timer raises Tick through the message loop of the thread that created it.
            // That is why the object has to be built on the UI thread: Flush touches the box
            // directly.
            _timer.Tick += (_, __) => Flush();
            _timer.Start();
        }

        public void Report(OperationLogEntry value)
        {
            if (value != null) _pending.Enqueue(value);
        }

        public void Clear()
        {
            while (_pending.TryDequeue(out _)) { }
            if (!_box.IsDisposed) _box.Clear();
        }

        private void Flush()
        {
            // Returning early avoids selecting and scrolling the box on ticks when nothing
            // arrived.
            if (_box.IsDisposed || _pending.IsEmpty) return;
            while (_pending.TryDequeue(out OperationLogEntry entry))
            {
                // Placing the caret at the end with an empty selection makes SelectionColor apply
                // to the text appended next, which gives each line its level's color.
                _box.SelectionStart = _box.TextLength;
                _box.SelectionLength = 0;
                _box.SelectionColor = GetColor(entry.Level);
                _box.AppendText(Format(entry) + Environment.NewLine);
            }
            _box.SelectionColor = _box.ForeColor;
            _box.ScrollToCaret();
        }

        private static string Format(OperationLogEntry entry)
        {
            var line = new StringBuilder();
            // Example: a warning at 14:05:09 in category A, with shop S and no offer id, formats
            // as "14:05:09 [警告] [A] 店铺：S " followed by the message.
            line.Append(entry.Time.ToString("HH:mm:ss")).Append(" [").Append(GetLevelText(entry.Level)).Append("] [")
                .Append(entry.Category).Append("] ");
            if (!string.IsNullOrWhiteSpace(entry.ShopName)) line.Append("店铺：").Append(entry.ShopName).Append(" ");
            if (!string.IsNullOrWhiteSpace(entry.OfferId)) line.Append("货号：").Append(entry.OfferId).Append(" ");
            return line.Append(entry.Message).ToString();
        }

        private static string GetLevelText(OperationLogLevel level)
        {
            switch (level)
            {
                case OperationLogLevel.Success: return "成功";
                case OperationLogLevel.Warning: return "警告";
                case OperationLogLevel.Error: return "错误";
                default: return "信息";
            }
        }

        private static Color GetColor(OperationLogLevel level)
        {
            switch (level)
            {
                case OperationLogLevel.Success: return Color.ForestGreen;
                case OperationLogLevel.Warning: return Color.DarkOrange;
                case OperationLogLevel.Error: return Color.Firebrick;
                default: return SystemColors.WindowText;
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
