/*
 * Opens the main window twice on the shared UI thread against one SQLite file: first while the
 * file is still uninitialised, then after a shop has been stored straight through ShopRepository.
 * Each time it waits for the start-up log line and checks the shop list's row count; the second
 * time it also checks the summary label.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Forms;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowInitialisesAFreshDatabaseAndListsStoredShops()
        {
            var folder = TestFiles.NewDirectory();
            // Initialize is not called here, unlike TestFiles.NewDatabase, so the window's
            // start-up is what has to prepare this file under the Data subfolder.
            var database = new SqliteDatabase(Path.Combine(folder, "Data", "fresh.db"));
            Ui.Run(() =>
            {
                using (var form = Open(database, folder))
                {
                    var log = Ui.Find<RichTextBox>(form).Single();
                    // WaitUntil pumps messages, so the form's start-up work can finish on this
                    // thread; the log line must name the exact database path.
                    Ui.WaitUntil(() => log.Text.Contains("初始化完成，本地数据库：" + database.DatabasePath));
                    Assert.Equal(0, Ui.Find<ListView>(form).Single().VirtualListSize);
                    Assert.True(Ui.Find<Button>(form, "同步所有商品").Enabled);
                }
                // Written directly between the two openings; the second window has to read it back
                // from the same file.
                new ShopRepository(database).Upsert(new[] { new ShopCredential { ShopId = 5, ShopName = "已存店铺", Enabled = true } });
                using (var form = Open(database, folder))
                {
                    Ui.WaitUntil(() => Ui.Find<RichTextBox>(form).Single().Text.Contains("初始化完成"));
                    Assert.Equal(1, Ui.Find<ListView>(form).Single().VirtualListSize);
                    Assert.Contains(Ui.Find<Label>(form), t => t.Text.StartsWith("店铺 1 | 可用 1"));
                }
            });
        }

        /// <summary>
        /// Each window keeps its secret and options files in the test folder, and Show lets the
        /// form's load handling run; the caller disposes the returned form.
        /// </summary>
        private static MainForm Open(SqliteDatabase database, string folder)
        {
            var form = new MainForm(database, new LzApiClient("http://127.0.0.1:1/api/"),
                new SecretStore(Path.Combine(folder, "secret.dat")), new CheckSettingsStore(Path.Combine(folder, "options.json")));
            form.Show();
            return form;
        }
    }
}
