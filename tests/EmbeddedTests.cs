/*
 * Exercises the embedded main window and the per-brand, per-account storage under a temporary
 * root. The first test opens the window on an empty root. It then writes a bound shop for account
 * 1001 straight through ModuleStorage and remembers that account. Finally it reopens the window to
 * check that the account is picked up again, and that the result window offers archiving but hides
 * permanent deletion. The second test checks ModuleOptions validation and how LoadLastAccount
 * treats a missing or malformed last-account file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Forms;
using JALNENIA.Prohibited.Check.Models;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class EmbeddedTests
    {
        /// <summary>
        /// Every option set here uses the brand id demo_1, and the paths asserted below spell its
        /// folder DEMO_1, so the brand folder name is upper-cased.
        /// </summary>
        private static ModuleOptions Options(string root) => new ModuleOptions { BrandId = "demo_1", ApiBaseUrl = "http://127.0.0.1:1/api/", StorageRoot = root };

        [Fact]
        public void EmbeddedWindowKeepsEachAccountApartReopensTheLastOneAndOffersNoPermanentDelete()
        {
            var root = TestFiles.NewDirectory();
            Ui.Run(() =>
            {
                using (var form = MainForm.CreateEmbedded(Options(root)))
                {
                    form.Show();
                    // On a fresh root no account is remembered, so once the window is ready only
                    // 绑定店铺 is enabled; syncing and viewing results stay disabled.
                    Ui.WaitUntil(() => Ui.Find<Button>(form, "绑定店铺").Enabled);
                    Assert.False(Ui.Find<Button>(form, "同步所有商品").Enabled);
                    Assert.False(Ui.Find<Button>(form, "查看检测结果").Enabled);
                }

                // What a confirmed binding stores, through the workspace SaveEmbeddedBindingAsync opens.
                var storage = new ModuleStorage(Options(root).CopyValidated());
                using (var workspace = storage.OpenAccount(1001))
                {
                    workspace.Database.Initialize();
                    new ShopRepository(workspace.Database).Upsert(new[] { new ShopCredential { ShopId = 8, ShopName = "账号店铺", Enabled = true } });
                    storage.RememberAccount(1001);
                    // A second OpenAccount on the same account fails with IOException while the
                    // first workspace is still open, so a workspace holds its account until it is
                    // disposed.
                    Assert.Throws<IOException>(() => storage.OpenAccount(1001));
                }
                // The database sits at brand folder, account folder, then
                // Data/prohibited-check.db; the remembered account is a text file in the brand
                // folder, beside the account folders.
                Assert.True(File.Exists(Path.Combine(root, "DEMO_1", "1001", "Data", "prohibited-check.db")));
                Assert.Equal("1001", File.ReadAllText(Path.Combine(root, "DEMO_1", "last-account.txt")));

                using (var form = MainForm.CreateEmbedded(Options(root)))
                {
                    form.Show();
                    // Reopened, the window loads account 1001 by itself, and the one stored shop
                    // gives a virtual list of one row.
                    Ui.WaitUntil(() => Ui.Find<Button>(form, "同步所有商品").Enabled);
                    Assert.Equal(1, Ui.Find<ListView>(form).Single().VirtualListSize);
                    Ui.Find<Button>(form, "查看检测结果").PerformClick();
                    var results = Application.OpenForms.OfType<DetectionResultForm>().Single();
                    Assert.False(Ui.Find<Button>(results, "尝试永久删除").Visible);
                    Assert.True(Ui.Find<Button>(results, "批量归档").Visible);
                    results.Dispose();
                }
            });
        }

        [Fact]
        public void BrandCodesAndTheLastAccountFileAreChecked()
        {
            // Each of these is rejected: a brand id with a space, a brand id of 33 characters, and
            // a URL whose scheme is not HTTP.
            Assert.Throws<ArgumentException>(() => new ModuleOptions { BrandId = "a b", ApiBaseUrl = "http://x/" }.CopyValidated());
            Assert.Throws<ArgumentException>(() => new ModuleOptions { BrandId = new string('a', 33), ApiBaseUrl = "http://x/" }.CopyValidated());
            Assert.Throws<ArgumentException>(() => new ModuleOptions { BrandId = "ok", ApiBaseUrl = "ftp://x/" }.CopyValidated());
            var root = TestFiles.NewDirectory();
            var storage = new ModuleStorage(Options(root).CopyValidated());
            Assert.Null(storage.LoadLastAccount());
            Directory.CreateDirectory(Path.Combine(root, "DEMO_1"));
            // A leading space is enough to make the file invalid: LoadLastAccount throws instead
            // of trimming, while a missing file just gives null.
            File.WriteAllText(Path.Combine(root, "DEMO_1", "last-account.txt"), " 42");
            Assert.Throws<InvalidDataException>(() => storage.LoadLastAccount());
        }
    }
}
