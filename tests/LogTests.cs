/*
 * Covers two logging paths. A warning written from a worker thread through OperationLogReporter
 * must reach a RichTextBox fed by BufferedOperationLog. OzonApiClient.GetSafeExceptionDetails must
 * strip credentials from exception text while keeping the exception type.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Infrastructure;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class LogTests
    {
        [Fact]
        public void LinesReportedFromWorkerThreadsReachTheBoxAndClearEmptiesIt()
        {
            Ui.Run(() =>
            {
                using (var box = new RichTextBox())
                using (var log = new BufferedOperationLog(box))
                {
                    Task.Run(() => OperationLogReporter.Warning(log, "商品同步", "第 1 页已保存", "莫斯科店", "OF-9")).Wait();
                    // The line was written from a pool thread, so the box is filled later; the
                    // wait comes before any assertion.
                    Ui.WaitUntil(() => box.Text.Length > 0);
                    Assert.Contains("[警告] [商品同步]", box.Text);
                    Assert.Contains("莫斯科店", box.Text);
                    Assert.Contains("OF-9", box.Text);
                    Assert.Contains("第 1 页已保存", box.Text);
                    // Clear takes effect at once: the text is empty straight after the call.
                    log.Clear();
                    Assert.Equal(string.Empty, box.Text);
                }
            });
        }

        [Fact]
        public void LoggedErrorTextKeepsKeysTokensAndSecretsOut()
        {
            // The message carries three credential styles: a colon-separated key header, an equals
            // sign with a Bearer token, and a custom secret header.
            var text = OzonApiClient.GetSafeExceptionDetails(new InvalidOperationException(
                "Api-Key: ozon-secret-key, Authorization=Bearer abcdefgh12345678 X-JALNENIA-Secret: my-secret"));
            Assert.DoesNotContain("ozon-secret-key", text);
            Assert.DoesNotContain("abcdefgh12345678", text);
            Assert.DoesNotContain("my-secret", text);
            Assert.Contains("InvalidOperationException", text);
        }
    }
}
