/*
 * Checks the settings round trip. Values entered in SettingsForm are saved by CheckSettingsStore
 * to a JSON file and read back by a new store. They are then handed to ProductSyncService, whose
 * log line shows the intervals in use. The second test covers a corrupt file, a missing file and
 * the clamping of out-of-range values in CopyValidated.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Forms;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using JALNENIA.Prohibited.Check.Services;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task SettingsSavedInTheDialogAreLoadedNextTimeAndUsedByTheNextRun()
        {
            // The Settings folder does not exist yet, so saving must create it.
            var path = Path.Combine(TestFiles.NewDirectory(), "Settings", "options.json");
            CheckSettings saved = null;
            Ui.Run(() =>
            {
                using (var form = new SettingsForm(new CheckSettings(), new CheckSettingsStore(path)))
                {
                    form.Show();
                    // Sorted top to bottom, the first input is the request interval and the second
                    // the shop interval, as the loaded values below confirm.
                    var inputs = Ui.Find<NumericUpDown>(form).OrderBy(t => t.Top).ToList();
                    inputs[0].Value = 4;
                    inputs[1].Value = 9;
                    // Unchecking the only checkbox turns off description checking, which leaves a
                    // title-only scope.
                    Ui.Find<CheckBox>(form).Single().Checked = false;
                    Ui.Find<Button>(form, "保存").PerformClick();
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                    saved = form.SavedSettings;
                }
            });
            var loaded = new CheckSettingsStore(path).Load();
            Assert.Equal(new object[] { 4, 9, false }, new object[] { loaded.RequestIntervalSeconds, loaded.ShopIntervalSeconds, loaded.CheckDescription });
            Assert.Equal("仅商品标题", saved.GetScopeText());

            var log = new ListLog();
            var database = TestFiles.NewDatabase();
            // With no shops to sync, the run still logs the intervals it got from the settings
            // delegate.
            await new ProductSyncService(new ShopRepository(database), new ProductRepository(database), log, null, () => loaded)
                .SyncAllAsync(new ShopCredential[0], null, CancellationToken.None);
            Assert.Contains("接口间隔 4 秒，店铺间隔 9 秒", log.Text);
        }

        [Fact]
        public void AnUnreadableFileGivesDefaultsWithAWarningAndValuesAreKeptInRange()
        {
            var path = Path.Combine(TestFiles.NewDirectory(), "options.json");
            File.WriteAllText(path, "{ not json");
            var store = new CheckSettingsStore(path);
            var settings = store.Load();
            // Unparsable JSON gives defaults plus a warning, while a missing file gives defaults
            // and no warning.
            Assert.NotNull(store.LoadWarning);
            Assert.True(settings.CheckDescription);
            var missing = new CheckSettingsStore(Path.Combine(TestFiles.NewDirectory(), "missing.json"));
            Assert.True(missing.Load().CheckDescription);
            Assert.Null(missing.LoadWarning);

            // A negative value is raised to 0, and a value that is too large is lowered to
            // MaxShopIntervalSeconds.
            var bounded = new CheckSettings { RequestIntervalSeconds = -5, ShopIntervalSeconds = 100000 }.CopyValidated();
            Assert.Equal(0, bounded.RequestIntervalSeconds);
            Assert.Equal(CheckSettings.MaxShopIntervalSeconds, bounded.ShopIntervalSeconds);
        }
    }
}
