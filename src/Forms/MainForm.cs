/*
 * Main window that binds remote shop accounts, pulls each shop's products into a local database,
 * checks them against a downloaded rule snapshot and opens a result window over the stored
 * outcome. It runs either standalone with one fixed database or embedded, where ModuleStorage
 * gives each back-end account its own workspace of database, secrets and settings, swapped in
 * through ConfigureRepositories. Each long task runs between BeginOperation and EndOperation,
 * which own a cancellation source and a completion source; a non-null _operationCts means a task
 * is running. Closing is deferred: the first close request cancels the task, waits for it, the
 * binding dialog and the result window, then closes again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using JALNENIA.Prohibited.Check.Services;

namespace JALNENIA.Prohibited.Check.Forms
{
    public class MainForm : Form
    {
        /// <summary>
        /// Database and repositories stay null in embedded mode until an account workspace is
        /// opened, and are set back to null if loading it fails; EndOperation checks _database to
        /// choose which buttons stay enabled.
        /// </summary>
        private SqliteDatabase _database;
        private ShopRepository _shopRepository;
        private ProductRepository _productRepository;
        private SecretStore _secretStore;
        /// <summary>
        /// Created once in the constructor and kept across account switches; the services built in
        /// ConfigureRepositories borrow its credential loader.
        /// </summary>
        private readonly LzApiClient _lzApiClient;
        private ProductSyncService _syncService;
        private ProductDetectionService _detectionService;
        private ProhibitedRuleService _ruleService;
        private ProductActionService _actionService;
        private CheckSettingsStore _settingsStore;
        /// <summary>
        /// Starts as a default instance so the settings getters handed to the services never return
        /// null before MainForm_Load replaces it.
        /// </summary>
        private CheckSettings _settings = new CheckSettings();
        /// <summary>
        /// Shop rows in display order; _shopIndexes maps ShopId to a position in this list and must
        /// be rebuilt by RefreshShopList whenever the list is replaced.
        /// </summary>
        private List<ShopCredential> _shops = new List<ShopCredential>();
        private readonly BufferedOperationLog _operationLog;
        /// <summary>
        /// Wraps UpdateDetectionProgress as the progress sink given to the detection service; it is
        /// flushed before EndOperation so the final counts reach the labels.
        /// </summary>
        private readonly LatestUiProgress<DetectionProgress> _detectionProgress;
        /// <summary>
        /// Non-null only while an operation runs; the click handlers use it as the busy flag and
        /// EnsureOnlineShopsAsync reads its token, so that method must run inside an operation.
        /// </summary>
        private CancellationTokenSource _operationCts;
        private DetectionResultForm _resultForm;
        /// <summary>
        /// Finishing work of result windows that have closed; binding and shutdown wait on all of
        /// it before swapping or closing the database.
        /// </summary>
        private readonly List<Task> _pendingResultTasks = new List<Task>();
        private string _ruleVersion;
        private int _productCount;
        /// <summary>
        /// Secret used for the last successful bind in this session; EnsureOnlineShopsAsync prefers
        /// it over the stored secret.
        /// </summary>
        private string _sessionSecret;
        /// <summary>
        /// Set once by RequestCloseAsync; handlers check it to start no new work and to skip
        /// message boxes while the window is shutting down.
        /// </summary>
        private bool _closeWhenIdle;
        /// <summary>
        /// Non-null only in embedded mode, and that is how the rest of the class tells the two
        /// modes apart.
        /// </summary>
        private readonly ModuleStorage _storage;
        private AccountWorkspace _account;
        private readonly Dictionary<long, int> _shopIndexes = new Dictionary<long, int>();
        /// <summary>
        /// Latest sync report per ShopId for the current run; cleared before each sync and whenever
        /// the shop list is reloaded, so the progress column shows a dash until a shop reports.
        /// </summary>
        private readonly Dictionary<long, ShopSyncProgress> _shopProgress =
            new Dictionary<long, ShopSyncProgress>();
        private BindShopForm _bindingForm;
        /// <summary>
        /// Completed by EndOperation; CloseWhenIdleAsync awaits it so shutdown waits for the
        /// running task to unwind.
        /// </summary>
        private TaskCompletionSource<bool> _operationCompletion;
        /// <summary>
        /// Shared by every close request so the shutdown sequence runs only once.
        /// </summary>
        private Task _shutdownTask;
        private bool _readyToClose;
        /// <summary>
        /// Remembers which shop's row was last selected during sync, so the selection moves only
        /// when progress switches to another shop.
        /// </summary>
        private long? _selectedSyncShopId;

        private IContainer components;
        private TableLayoutPanel rootLayout;
        private Panel headerPanel;
        private Button btnBindShops;
        private Button btnSyncProducts;
        private Button btnStartDetection;
        private Button btnStop;
        private Button btnViewResults;
        private Button btnSettings;
        private Label lblClock;
        private Label lblSummary;
        private GroupBox grpShops;
        private ListView lvShops;
        private ColumnHeader colNo;
        private ColumnHeader colShopName;
        private ColumnHeader colClientId;
        private ColumnHeader colShopEnabled;
        private ColumnHeader colProductProgress;
        private ColumnHeader colSyncStatus;
        private ColumnHeader colLastSync;
        private ColumnHeader colShopError;
        private GroupBox grpSync;
        private ProgressBar pbSync;
        private Label lblSyncPercent;
        private Label lblSyncShop;
        private Label lblSyncCount;
        private GroupBox grpDetection;
        private ProgressBar pbDetection;
        private Label lblDetectionPercent;
        private Label lblDetectionProgress;
        private Label lblDetectionCurrent;
        private GroupBox grpOperationLog;
        private Panel pnlOperationLogToolbar;
        private Button btnClearLog;
        private RichTextBox rtbOperationLog;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatus;
        private System.Windows.Forms.Timer clockTimer;

        /// <summary>
        /// Standalone mode with a default database, secret store and settings store.
        /// </summary>
        public MainForm()
            : this(null, null, null, null) { }

        /// <summary>
        /// Embedded mode: the form keeps a validated copy of the options, so later changes to the
        /// caller's object do not reach it.
        /// </summary>
        public static MainForm CreateEmbedded(ModuleOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            return new MainForm(null, null, null, null, options.CopyValidated());
        }

        internal MainForm(
            SqliteDatabase database,
            LzApiClient apiClient,
            SecretStore secretStore,
            CheckSettingsStore settingsStore = null,
            ModuleOptions options = null)
        {
            // Controls must exist first because the log writes into rtbOperationLog, and the log
            // must exist before the API client is built because the client is given it.
            InitializeComponent();
            _operationLog = new BufferedOperationLog(rtbOperationLog);
            _detectionProgress = new LatestUiProgress<DetectionProgress>(
                UpdateDetectionProgress);
            // Releases the log, progress sink, API client and any open account when the form is
            // disposed; the designer container is released separately in Dispose.
            Disposed += (_, __) =>
            {
                _operationLog.Dispose();
                _detectionProgress.Dispose();
                _lzApiClient?.Dispose();
                _account?.Dispose();
            };
            _lzApiClient = apiClient ?? new LzApiClient(options?.ApiBaseUrl, null, _operationLog);
            // With options, no repositories are built here; MainForm_Load or a successful bind
            // opens an account and configures them later.
            if (options != null)
            {
                _storage = new ModuleStorage(options);
                Text = options.WindowTitle;
            }
            else
            {
                ConfigureRepositories(database ?? new SqliteDatabase(null),
                    secretStore ?? new SecretStore(),
                    settingsStore ?? new CheckSettingsStore(null));
            }
        }

        /// <summary>
        /// Rebuilds every repository and service over the given stores; it is called again on each
        /// account switch. The settings getters read the _settings field on each call, so a later
        /// assignment of _settings reaches the services without rebuilding them.
        /// </summary>
        private void ConfigureRepositories(
            SqliteDatabase database,
            SecretStore secretStore,
            CheckSettingsStore settingsStore)
        {
            _database = database;
            _shopRepository = new ShopRepository(_database);
            _productRepository = new ProductRepository(_database);
            _secretStore = secretStore;
            _settingsStore = settingsStore;
            _syncService = new ProductSyncService(_shopRepository,
                _productRepository,
                _operationLog,
                _lzApiClient.LoadShopCredentialAsync,
                () => _settings);
            _detectionService = new ProductDetectionService(
                _productRepository,
                _operationLog,
                _lzApiClient.LoadShopCredentialAsync,
                () => _settings);
            _ruleService = new ProhibitedRuleService(
                _lzApiClient,
                _productRepository,
                _operationLog);
            // The last argument tells the action service whether the form runs standalone.
            _actionService = new ProductActionService(
                _productRepository,
                _operationLog,
                _lzApiClient.LoadShopCredentialAsync,
                () => _settings,
                true,
                _storage == null);
        }

        /// <summary>
        /// Loads settings and the shop list off the UI thread and reports the outcome; it runs as
        /// an operation, so the task buttons stay disabled until EndOperation in the finally block.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            BeginOperation("正在加载本地店铺...");
            clockTimer.Start();
            try
            {
                if (_storage != null)
                {
                    long? adminId = await Task.Run(() => _storage.LoadLastAccount())
                        .ConfigureAwait(true);
                    // No remembered account: returning here leaves _database null, so EndOperation
                    // enables only the bind button.
                    if (!adminId.HasValue)
                    {
                        lblStatus.Text = "请先绑定后台店铺；检测数据与选品上货数据独立保存。";
                        return;
                    }
                    _account = _storage.OpenAccount(adminId.Value);
                    ConfigureRepositories(_account.Database, _account.Secrets, _account.Settings);
                }
                _settings = await Task.Run(() => _settingsStore.Load()).ConfigureAwait(true);
                if (!string.IsNullOrEmpty(_settingsStore.LoadWarning))
                {
                    OperationLogReporter.Warning(_operationLog, "设置", _settingsStore.LoadWarning);
                }
                // Database initialization and the shop query run together on a worker thread so
                // the schema exists before the first read.
                _shops = await Task.Run(() =>
                {
                    _database.Initialize();
                    return _shopRepository.GetAll();
                }).ConfigureAwait(true);
                RefreshShopList();
                await UpdateSummaryAsync().ConfigureAwait(true);
                lblStatus.Text = string.IsNullOrWhiteSpace(_secretStore.Load())
                    ? "请先绑定店铺"
                    : "已保存加密密钥，可直接同步商品，授权将自动恢复";
                clockTimer.Start();
                clockTimer_Tick(null, EventArgs.Empty);
                OperationLogReporter.Success(
                    _operationLog,
                    "程序初始化",
                    "初始化完成，本地数据库：" + _database.DatabasePath
                    + "，有效商品 " + _productCount + " 个。");
            }
            catch (Exception ex)
            {
                OperationLogReporter.Error(
                    _operationLog, "程序初始化", "初始化失败：" + ex.Message);
                // In embedded mode a half-opened account is dropped and the repositories cleared,
                // so EndOperation disables everything that needs a database.
                if (_storage != null)
                {
                    _account?.Dispose();
                    _account = null;
                    _database = null;
                    _productRepository = null;
                    _shopRepository = null;
                    _settingsStore = null;
                    _secretStore = null;
                }
                if (!_closeWhenIdle)
                {
                    MessageBox.Show(
                        this,
                        "初始化失败：" + ex.Message,
                        "错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Opens the binding dialog only when idle. In embedded mode the dialog receives
        /// SaveEmbeddedBindingAsync so the account workspace is switched before the dialog reports
        /// success.
        /// </summary>
        private async void btnBindShops_Click(object sender, EventArgs e)
        {
            if (_closeWhenIdle || _operationCts != null) return;
            using (BindShopForm form = new BindShopForm(_lzApiClient, _secretStore,
                _shopRepository,
                _storage == null ? null : new Func<BindClientOutput, string, bool,
                    CancellationToken, Task>(SaveEmbeddedBindingAsync)))
            {
                // Kept in a field so CloseWhenIdleAsync can ask the open dialog to close.
                _bindingForm = form;
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    _bindingForm = null;
                    return;
                }
                _bindingForm = null;
                // Shutdown may have started while the dialog was open; in that case nothing new is
                // loaded.
                if (_closeWhenIdle) return;
                BeginOperation("正在加载绑定店铺...");
                try
                {
                    _shops = form.Shops.ToList();
                    _sessionSecret = form.BoundSecret;
                    _shopProgress.Clear();
                    RefreshShopList();
                    await UpdateSummaryAsync().ConfigureAwait(true);
                    lblStatus.Text = "店铺绑定成功，共 " + _shops.Count + " 家";
                }
                catch (Exception ex)
                {
                    if (!_closeWhenIdle)
                    {
                        MessageBox.Show(this, "保存店铺信息失败：" + ex.Message, "绑定失败",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    EndOperation();
                }
            }
        }

        /// <summary>
        /// Switches to the account the back end returned. The new workspace is opened and filled
        /// before any field changes; only then are the repositories, settings, rule version,
        /// progress and log swapped over. Example: rebinding the same AdminId reuses the current
        /// workspace, so neither the success path nor the catch block disposes it.
        /// </summary>
        private async Task SaveEmbeddedBindingAsync(BindClientOutput output, string secret,
            bool remember, CancellationToken cancellationToken)
        {
            // Data is kept per account, so an AdminId of zero or less cannot be stored.
            if (output == null || !output.Success || output.AdminId <= 0)
            {
                throw new InvalidOperationException("后台未返回有效账号编号，无法隔离检测数据。");
            }
            bool changed = _account == null || _account.AdminId != output.AdminId;
            AccountWorkspace candidate = changed
                ? _storage.OpenAccount(output.AdminId)
                : _account;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The result window and its finishing work still use the current repositories, so
                // they are closed and awaited before the swap.
                if (_resultForm != null)
                {
                    await _resultForm.RequestCloseAsync().ConfigureAwait(true);
                }
                await Task.WhenAll(_pendingResultTasks.ToArray()).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                // Saving shops, loading settings, storing or clearing the secret and remembering
                // the account all run on a worker thread against the candidate workspace only.
                CheckSettings loaded = await Task.Run(() =>
                {
                    candidate.Database.Initialize();
                    new ShopRepository(candidate.Database).Upsert(output.Shops);
                    CheckSettings settings = candidate.Settings.Load();
                    if (remember) candidate.Secrets.Save(secret);
                    else candidate.Secrets.Clear();
                    _storage.RememberAccount(output.AdminId);
                    return settings;
                }).ConfigureAwait(true);
                AccountWorkspace previous = _account;
                _account = candidate;
                ConfigureRepositories(candidate.Database, candidate.Secrets, candidate.Settings);
                _settings = loaded;
                _ruleVersion = null;
                _shopProgress.Clear();
                _operationLog.Clear();
                // The previous workspace is disposed only after the new one is in place and only
                // when it really is a different one.
                if (changed) previous?.Dispose();
            }
            catch
            {
                // Only a newly opened workspace is disposed on failure; when rebinding the current
                // account, the candidate is the live workspace and stays open.
                if (changed) candidate.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Refreshes the shop list online, then syncs every shop on a worker thread. Progress
        /// reaches UpdateSyncProgress on the UI thread because the Progress&lt;T&gt; is created
        /// here and posts to the captured synchronization context.
        /// </summary>
        private async void btnSyncProducts_Click(object sender, EventArgs e)
        {
            if (_closeWhenIdle || _operationCts != null || _database == null) return;
            BeginOperation("正在同步商品...");
            pbSync.Minimum = 0;
            // Starts the bar at the enabled-shop count, at least 1; the first report then resets
            // it to the service's own total.
            pbSync.Maximum = Math.Max(1, _shops.Count(t => t.Enabled));
            pbSync.Value = 0;
            lblSyncPercent.Text = "0.00%";

            Progress<ShopSyncProgress> progress = new Progress<ShopSyncProgress>(UpdateSyncProgress);
            try
            {
                // Passing true always refetches the shop list, so enabled flags and credentials
                // are current before syncing.
                await EnsureOnlineShopsAsync(true).ConfigureAwait(true);
                _shopProgress.Clear();
                lvShops.Invalidate();
                // The token is read before Task.Run because EndOperation disposes and clears
                // _operationCts afterwards.
                CancellationToken token = _operationCts.Token;
                await Task.Run(() => _syncService.SyncAllAsync(_shops, progress, token), token)
                    .ConfigureAwait(true);
                // A shop counts as failed when its last reported status equals the failure text.
                int failed = _shopProgress.Values.Count(t => t.Status == "失败");
                lblStatus.Text = "商品同步结束，失败店铺 " + failed + " 家";
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "商品同步已停止";
                OperationLogReporter.Warning(_operationLog, "商品同步", "商品同步任务已停止。");
            }
            catch (Exception ex)
            {
                OperationLogReporter.Error(_operationLog, "商品同步", "同步任务失败：" + ex.Message);
                if (!_closeWhenIdle)
                {
                    MessageBox.Show(this, "同步失败：" + ex.Message, "同步失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                lblStatus.Text = "商品同步失败";
            }
            finally
            {
                // The nested finally ensures EndOperation runs, and the buttons come back, even if
                // refreshing the summary throws.
                try
                {
                    await UpdateSummaryAsync().ConfigureAwait(true);
                }
                finally
                {
                    EndOperation();
                }
            }
        }

        /// <summary>
        /// Checks that products exist, loads the rule snapshot, runs detection on a worker thread,
        /// then opens the result window. The window is shown only after the finally block, once the
        /// operation has ended and the buttons are restored.
        /// </summary>
        private async void btnStartDetection_Click(object sender, EventArgs e)
        {
            if (_closeWhenIdle || _operationCts != null || _database == null) return;
            BeginOperation("正在加载违禁规则...");
            pbDetection.Value = 0;
            lblDetectionPercent.Text = "0.00%";
            bool showResultsAfterCompletion = false;
            try
            {
                // Passing false skips the online refresh when a bearer token is present and at
                // least one shop is enabled.
                await EnsureOnlineShopsAsync(false).ConfigureAwait(true);
                int detectableCount = await Task.Run(() => _productRepository.GetDetectableCount())
                    .ConfigureAwait(true);
                // Returning here still runs the finally block, so the operation ends normally with
                // zero progress.
                if (detectableCount == 0)
                {
                    lblStatus.Text = "本地没有未归档的可检测商品，请先同步商品。";
                    return;
                }
                CachedRuleSnapshot loaded = await _ruleService.LoadAsync(
                    _operationCts.Token).ConfigureAwait(true);
                _ruleVersion = loaded.Snapshot.Version;
                lblStatus.Text = loaded.Message;
                // A snapshot served from cache is logged as a warning so the user knows the rules
                // may be outdated.
                if (loaded.Source == "cache")
                {
                    OperationLogReporter.Warning(_operationLog, "违禁检测", loaded.Message);
                }
                CancellationToken token = _operationCts.Token;
                await Task.Run(() => _detectionService.DetectAllAsync(
                    loaded.Snapshot, _shops, _detectionProgress, token), token)
                    .ConfigureAwait(true);
                lblStatus.Text = "商品检测完成，规则版本：" + _ruleVersion;
                showResultsAfterCompletion = true;
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "商品检测已停止";
                OperationLogReporter.Warning(_operationLog, "违禁检测", "商品检测任务已停止。");
            }
            catch (Exception ex)
            {
                OperationLogReporter.Error(_operationLog, "违禁检测", "检测任务失败：" + ex.Message);
                if (!_closeWhenIdle)
                {
                    MessageBox.Show(this, "检测失败：" + ex.Message, "检测失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                lblStatus.Text = "商品检测失败";
            }
            finally
            {
                try
                {
                    await UpdateSummaryAsync().ConfigureAwait(true);
                }
                finally
                {
                    // Pushes the last pending detection report to the labels before the operation
                    // is marked finished.
                    _detectionProgress.Flush();
                    EndOperation();
                }
            }

            if (showResultsAfterCompletion && !_closeWhenIdle)
            {
                ShowResultForm(true);
            }
        }

        /// <summary>
        /// Only requests cancellation; the running handler reports the stop and calls EndOperation
        /// once the task notices the token. The button is disabled at once so the request is not
        /// repeated.
        /// </summary>
        private void btnStop_Click(object sender, EventArgs e)
        {
            btnStop.Enabled = false;
            lblStatus.Text = "正在停止当前任务...";
            OperationLogReporter.Warning(_operationLog, "任务控制", "正在请求停止当前任务。");
            _operationCts?.Cancel();
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            _operationLog.Clear();
        }

        private void btnViewResults_Click(object sender, EventArgs e)
        {
            ShowResultForm(true);
        }

        /// <summary>
        /// The dialog saves through the settings store itself; the validated copy becomes
        /// _settings, which the services read through their getters on their next call.
        /// </summary>
        private void btnSettings_Click(object sender, EventArgs e)
        {
            if (_closeWhenIdle || _settingsStore == null) return;
            using (SettingsForm form = new SettingsForm(_settings, _settingsStore))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                _settings = form.SavedSettings.CopyValidated();
                lblStatus.Text = "设置已保存，检测范围：" + _settings.GetScopeText();
                OperationLogReporter.Success(_operationLog, "设置",
                    lblStatus.Text
                    + "；接口间隔 " + _settings.RequestIntervalSeconds + " 秒，"
                      + "店铺间隔 " + _settings.ShopIntervalSeconds + " 秒。");
            }
        }

        /// <summary>
        /// Opens the result window or brings the existing one forward; may be called from any
        /// thread. It does nothing while closing, after disposal or before a database is
        /// configured.
        /// </summary>
        private void ShowResultForm(bool reload)
        {
            if (IsDisposed || Disposing || !IsHandleCreated
                || _closeWhenIdle || _productRepository == null)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    // Re-enters on the UI thread; if the handle is destroyed between the check and
                    // the call, BeginInvoke throws and the request is dropped.
                    BeginInvoke(new Action<bool>(ShowResultForm), reload);
                }
                catch (InvalidOperationException) { }
                return;
            }

            if (_resultForm == null || _resultForm.IsDisposed)
            {
                _resultForm = new DetectionResultForm(
                    _productRepository,
                    _actionService,
                    BuildShopMap());
                // When a result window closes, its remaining work is recorded in
                // _pendingResultTasks until finished, so account switches and shutdown wait for
                // it. The field is cleared only if it still points to this window, since a newer
                // one may already have replaced it.
                _resultForm.FormClosed += async (sender, e) =>
                {
                    DetectionResultForm closing = (DetectionResultForm)sender;
                    Task pending = closing.WaitForPendingWorkAsync();
                    _pendingResultTasks.Add(pending);
                    if (ReferenceEquals(_resultForm, closing)) _resultForm = null;
                    try
                    {
                        await pending.ConfigureAwait(true);
                    }
                    finally
                    {
                        _pendingResultTasks.Remove(pending);
                    }
                };
                _resultForm.Show(this);
            }
            else
            {
                // An existing window gets a fresh shop map because bindings may have changed since
                // it opened.
                _resultForm.UpdateShops(BuildShopMap());
                _resultForm.BringToFront();
            }

            if (reload)
            {
                _resultForm.Reload();
            }
        }

        /// <summary>
        /// Lays a progress group out as two rows: the bar across the first two columns with the
        /// percent label in a fixed 80-pixel third column, then the detail label on the left and
        /// the current-item label spanning the rest.
        /// </summary>
        private static void ConfigureProgressLayout(GroupBox group, ProgressBar bar,
            Label percent, Label detail, Label current)
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(9, 4, 9, 3)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            bar.Dock = DockStyle.Fill;
            bar.Margin = new Padding(0, 0, 0, 6);
            percent.Dock = DockStyle.Fill;
            percent.Margin = new Padding(4, 0, 0, 6);
            percent.TextAlign = ContentAlignment.MiddleRight;
            percent.Text = "0.00%";
            detail.Dock = current.Dock = DockStyle.Fill;
            detail.Margin = current.Margin = Padding.Empty;
            detail.AutoEllipsis = current.AutoEllipsis = true;
            current.TextAlign = ContentAlignment.TopRight;

            layout.Controls.Add(bar, 0, 0);
            layout.SetColumnSpan(bar, 2);
            layout.Controls.Add(percent, 2, 0);
            layout.Controls.Add(detail, 0, 1);
            layout.Controls.Add(current, 1, 1);
            layout.SetColumnSpan(current, 2);
            group.Controls.Add(layout);
        }

        /// <summary>
        /// Uses the bar's clamped value, not the raw report, so the text never exceeds 100%.
        /// Example: value 3 of total 8 gives 37.50%; a total of zero or less gives 0.00%.
        /// </summary>
        private static void UpdateProgressPercentage(ProgressBar bar, Label label, int total)
        {
            decimal percent = total <= 0
                ? 0
                : bar.Value * 100m / total;
            label.Text = percent.ToString("F2", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Runs on the UI thread for each sync report: records it per shop, copies status and error
        /// onto the shop row, redraws that row and moves the selection when a new shop starts.
        /// </summary>
        private void UpdateSyncProgress(ShopSyncProgress value)
        {
            if (value == null || IsDisposed || Disposing) return;
            _shopProgress[value.ShopId] = value;
            int index;
            if (_shopIndexes.TryGetValue(value.ShopId, out index))
            {
                ShopCredential shop = _shops[index];
                shop.LastSyncStatus = value.Status;
                shop.LastError = value.Error;
                // The last-sync time is set only when the status equals the success text, so
                // failed runs keep the earlier time.
                if (value.Status == "成功") shop.LastSyncAt = DateTime.Now;
                if (lvShops.IsHandleCreated)
                {
                    lvShops.RedrawItems(index, index, false);
                    if (_selectedSyncShopId != value.ShopId)
                    {
                        lvShops.SelectedIndices.Clear();
                        lvShops.SelectedIndices.Add(index);
                        lvShops.EnsureVisible(index);
                        _selectedSyncShopId = value.ShopId;
                    }
                }
            }
            // Maximum is set before Value so the value always lands inside the range. Example:
            // TotalShops 0 gives a maximum of 1; CompletedShops 5 with a maximum of 4 shows 4.
            pbSync.Maximum = Math.Max(1, value.TotalShops);
            pbSync.Value = Math.Min(pbSync.Maximum, Math.Max(0, value.CompletedShops));
            UpdateProgressPercentage(pbSync, lblSyncPercent, value.TotalShops);
            lblSyncShop.Text = "当前店铺：" + value.ShopName
                + "（" + value.CompletedShops + "/" + value.TotalShops + "） "
                + "状态：" + value.Status;
            lblSyncCount.Text = "当前店铺 " + FormatSyncCount(value)
                + " 个，累计 " + value.TotalProducts + " 个商品";
            if (!string.IsNullOrWhiteSpace(value.Error))
            {
                lblStatus.Text = value.ShopName + "：" + value.Error;
            }
        }

        /// <summary>
        /// Called by the detection progress sink, possibly off the UI thread, so it marshals itself
        /// over; it then updates the bar, counters and current product and asks an open result
        /// window to refresh.
        /// </summary>
        private void UpdateDetectionProgress(DetectionProgress value)
        {
            if (value == null || IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action<DetectionProgress>(UpdateDetectionProgress), value);
                }
                catch (InvalidOperationException) { }
                return;
            }

            pbDetection.Maximum = Math.Max(1, value.TotalProducts);
            pbDetection.Value = Math.Min(pbDetection.Maximum,
                Math.Max(0, value.CompletedProducts));
            UpdateProgressPercentage(pbDetection, lblDetectionPercent, value.TotalProducts);
            lblDetectionProgress.Text = "已检测 " + value.CompletedProducts
                + "/" + value.TotalProducts + "，命中 " + value.BlockedProducts
                + "，异常/未知 " + value.UnknownProducts;
            lblDetectionCurrent.Text = value.Product == null
                ? string.Empty
                : "当前：" + value.Product.ShopName + " / " + value.Product.OfferId;
            _resultForm?.RequestRefresh();
        }

        /// <summary>
        /// Rebuilds the ShopId-to-row map and resizes the virtual list; rows are drawn on demand by
        /// lvShops_RetrieveVirtualItem. If two shops share a ShopId, the later position wins.
        /// </summary>
        private void RefreshShopList()
        {
            lvShops.BeginUpdate();
            try
            {
                _shopIndexes.Clear();
                _selectedSyncShopId = null;
                for (int index = 0; index < _shops.Count; index++)
                {
                    _shopIndexes[_shops[index].ShopId] = index;
                }
                lvShops.VirtualListSize = _shops.Count;
                lvShops.Invalidate();
            }
            finally
            {
                lvShops.EndUpdate();
            }
        }

        /// <summary>
        /// Virtual mode needs an item for every requested index, so an out-of-range index gets a
        /// blank item. The cells follow the column order set in InitializeComponent.
        /// </summary>
        private void lvShops_RetrieveVirtualItem(object sender,
            RetrieveVirtualItemEventArgs e)
        {
            if (e.ItemIndex < 0 || e.ItemIndex >= _shops.Count)
            {
                e.Item = new ListViewItem(string.Empty);
                return;
            }
            ShopCredential shop = _shops[e.ItemIndex];
            ShopSyncProgress progress;
            string enabled = shop.Enabled ? "可用" : "不可用";
            string count = _shopProgress.TryGetValue(shop.ShopId, out progress)
                ? FormatSyncCount(progress)
                : "—";
            e.Item = new ListViewItem(new[]
            {
                (e.ItemIndex + 1).ToString(), shop.ShopName ?? string.Empty,
                MaskClientId(shop.ClientId), enabled, count,
                shop.LastSyncStatus ?? "未同步",
                shop.LastSyncAt.HasValue ? shop.LastSyncAt.Value.ToString("yyyy-MM-dd HH:mm:ss")
                    : string.Empty,
                shop.LastError ?? string.Empty
            });
        }

        /// <summary>
        /// Shows products fetched against the shop total, with placeholder text when the total is
        /// not yet known. Example: 120 fetched of 500 gives 120/500.
        /// </summary>
        private static string FormatSyncCount(ShopSyncProgress progress)
        {
            return progress.CurrentShopProducts + "/"
                + (progress.CurrentShopTotalProducts.HasValue
                    ? progress.CurrentShopTotalProducts.Value.ToString()
                    : "待获取");
        }

        /// <summary>
        /// Counts products off the UI thread and checks for disposal afterwards, since the form may
        /// have closed during the await.
        /// </summary>
        private async Task UpdateSummaryAsync()
        {
            _productCount = await Task.Run(() => GetProductCountSafe()).ConfigureAwait(true);
            if (IsDisposed || Disposing) return;
            lblSummary.Text = "店铺 " + _shops.Count
                + " | 可用 " + _shops.Count(t => t.Enabled)
                + " | 本地商品 " + _productCount
                + " | 规则 " + (_ruleVersion ?? "未加载");
        }

        /// <summary>
        /// Restores authorization and reloads the shop list. With a secret it binds again; with
        /// only a bearer token it just lists shops. It keeps the local sync history of known shops
        /// and saves the merged list. It throws when no credential exists, when the account
        /// changed, or when no enabled shop remains.
        /// </summary>
        private async Task EnsureOnlineShopsAsync(bool refresh = false)
        {
            if (!refresh && !string.IsNullOrWhiteSpace(_lzApiClient.BearerToken)
                && _shops.Any(t => t.Enabled))
                return;
            string secret = _sessionSecret ?? _secretStore.Load();
            if (string.IsNullOrWhiteSpace(secret) && string.IsNullOrWhiteSpace(_lzApiClient.BearerToken))
            {
                throw new InvalidOperationException("尚未保存后台密钥，请首次绑定店铺并勾选加密保存；以后可直接同步。");
            }
            CancellationToken token = _operationCts.Token;
            BindClientInput input = new BindClientInput
            {
                MachineId = SecretStore.GetMachineId(),
                AppVersion = Application.ProductVersion
            };
            lblStatus.Text = "正在自动恢复授权并加载店铺列表...";
            _shops = await Task.Run(async () =>
            {
                ShopListOutput output = string.IsNullOrWhiteSpace(secret)
                    ? await _lzApiClient.GetShopsAsync(token, false).ConfigureAwait(false)
                    : await _lzApiClient.BindAsync(secret, input, token, false).ConfigureAwait(false);
                if (output == null || !output.Success)
                {
                    throw new InvalidOperationException(output == null ? "授权接口无响应。" : output.Message);
                }
                // In embedded mode a response for a different account would mix data between
                // workspaces, so the client's token and session secret are cleared and the user
                // must bind again.
                if (_storage != null && (_account == null || output.AdminId != _account.AdminId))
                {
                    _lzApiClient.SetBearerToken(null);
                    _lzApiClient.SetSessionSecret(null);
                    throw new InvalidOperationException(
                        "后台授权账号已变化，请重新绑定店铺后再执行检测。");
                }
                token.ThrowIfCancellationRequested();
                // Drops null entries, keeps the first entry per ShopId, and sorts by name and then
                // ShopId so row order is stable between refreshes.
                List<ShopCredential> merged = (output.Shops ?? new List<ShopCredential>())
                    .Where(t => t != null)
                    .GroupBy(t => t.ShopId)
                    .Select(t => t.First())
                    .OrderBy(t => t.ShopName)
                    .ThenBy(t => t.ShopId)
                    .ToList();
                Dictionary<long, ShopCredential> stored = _shopRepository.GetAll()
                    .ToDictionary(t => t.ShopId);
                // The server list has no local sync history, so status, error and last-sync time
                // are copied from the stored record of the same shop.
                foreach (ShopCredential item in merged)
                {
                    ShopCredential oldShop;
                    if (!stored.TryGetValue(item.ShopId, out oldShop)) continue;
                    item.LastSyncAt = oldShop.LastSyncAt;
                    item.LastSyncStatus = oldShop.LastSyncStatus;
                    item.LastError = oldShop.LastError;
                }
                _shopRepository.Upsert(merged);
                return merged;
            }, token).ConfigureAwait(true);
            _sessionSecret = secret;
            _shopProgress.Clear();
            RefreshShopList();
            // The list is refreshed before this check, so the user still sees the shops even
            // though they are all disabled.
            if (!_shops.Any(t => t.Enabled)) throw new InvalidOperationException("当前账号没有可用店铺。");
        }

        /// <summary>
        /// Starts a new operation with fresh cancellation and completion sources. Results stay
        /// viewable during the task because that button is not disabled here.
        /// </summary>
        private void BeginOperation(string status)
        {
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();
            // Continuations run asynchronously so that completing it in EndOperation does not run
            // the shutdown sequence inline inside EndOperation.
            _operationCompletion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            btnBindShops.Enabled = false;
            btnSyncProducts.Enabled = false;
            btnStartDetection.Enabled = false;
            btnSettings.Enabled = false;
            btnStop.Enabled = true;
            lblStatus.Text = status;
        }

        /// <summary>
        /// Restores buttons by state: nothing during shutdown, and only binding without a database.
        /// It then clears the busy flag and signals completion to a waiting shutdown.
        /// </summary>
        private void EndOperation()
        {
            btnBindShops.Enabled = !_closeWhenIdle;
            btnSyncProducts.Enabled = !_closeWhenIdle && _database != null;
            btnStartDetection.Enabled = !_closeWhenIdle && _database != null;
            btnSettings.Enabled = !_closeWhenIdle && _database != null;
            btnViewResults.Enabled = !_closeWhenIdle && _database != null;
            btnStop.Enabled = false;
            _operationCts?.Dispose();
            _operationCts = null;
            _operationCompletion?.TrySetResult(true);
        }

        /// <summary>
        /// Keyed by ShopId; if ShopIds repeat, the first shop in list order wins.
        /// </summary>
        private Dictionary<long, ShopCredential> BuildShopMap()
        {
            return _shops
                .GroupBy(t => t.ShopId)
                .ToDictionary(t => t.Key, t => t.First());
        }

        /// <summary>
        /// Updates stored shops in place with the API key and enabled flag of the matching online
        /// shop, and returns the same list. Stored shops missing online stay unchanged, and
        /// online-only shops are not added.
        /// </summary>
        private static List<ShopCredential> MergeCredentials(
            List<ShopCredential> stored,
            List<ShopCredential> online)
        {
            Dictionary<long, ShopCredential> onlineMap = online
                .GroupBy(t => t.ShopId)
                .ToDictionary(t => t.Key, t => t.First());

            foreach (ShopCredential item in stored)
            {
                ShopCredential latest;
                if (!onlineMap.TryGetValue(item.ShopId, out latest))
                {
                    continue;
                }

                item.OzonApiKey = latest.OzonApiKey;
                item.Enabled = latest.Enabled;
            }

            return stored;
        }

        /// <summary>
        /// Values of four characters or fewer are returned unchanged. Longer ones keep two
        /// characters at each end with at least two stars between. Example: 12345678 gives
        /// 12****78, and 12345 gives 12**45.
        /// </summary>
        private static string MaskClientId(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length <= 4)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, 2)
                   + new string('*', Math.Max(2, value.Length - 4))
                   + value.Substring(value.Length - 2);
        }

        private void clockTimer_Tick(object sender, EventArgs e)
        {
            lblClock.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Cancels every close until the shutdown sequence sets _readyToClose; the Close call at
        /// the end of that sequence then passes through here.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_readyToClose) return;
            e.Cancel = true;
            RequestCloseAsync();
        }

        /// <summary>
        /// Safe to call repeatedly: later calls get the same task. The form is disabled at once so
        /// nothing new can start while waiting.
        /// </summary>
        public Task RequestCloseAsync()
        {
            if (_shutdownTask != null) return _shutdownTask;
            if (IsDisposed) return Task.CompletedTask;
            _closeWhenIdle = true;
            Enabled = false;
            lblStatus.Text = "正在停止检测并保存数据，请稍候...";
            _shutdownTask = CloseWhenIdleAsync();
            return _shutdownTask;
        }

        /// <summary>
        /// Task.Yield lets the FormClosing handler return before the sequence continues. The steps
        /// then run in order: cancel the running task, close the binding dialog, wait for the
        /// operation to end, close the result window, wait for its pending work, and finally close
        /// for real.
        /// </summary>
        private async Task CloseWhenIdleAsync()
        {
            await Task.Yield();
            _operationCts?.Cancel();
            if (_bindingForm != null) await _bindingForm.RequestCloseAsync().ConfigureAwait(true);
            if (_operationCompletion != null) await _operationCompletion.Task.ConfigureAwait(true);
            if (_resultForm != null) await _resultForm.RequestCloseAsync().ConfigureAwait(true);
            await Task.WhenAll(_pendingResultTasks.ToArray()).ConfigureAwait(true);
            _readyToClose = true;
            if (!IsDisposed) Close();
        }

        /// <summary>
        /// Any failure, including a repository not yet configured in embedded mode, counts as zero
        /// products so the summary can still be shown.
        /// </summary>
        private int GetProductCountSafe()
        {
            try
            {
                return _productRepository.GetActiveCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The designer container holds the clock timer; the services and account are released by
        /// the Disposed handler set up in the constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the six-row layout of header buttons, shop list, sync progress, detection
        /// progress, log and status bar, and wires the click, timer, virtual-item, load and closing
        /// handlers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            rootLayout = new TableLayoutPanel();
            headerPanel = new Panel();
            btnBindShops = new Button();
            btnSyncProducts = new Button();
            btnStartDetection = new Button();
            btnStop = new Button();
            btnViewResults = new Button();
            btnSettings = new Button();
            lblClock = new Label();
            lblSummary = new Label();
            grpShops = new GroupBox();
            lvShops = new ListView();
            colNo = new ColumnHeader();
            colShopName = new ColumnHeader();
            colClientId = new ColumnHeader();
            colShopEnabled = new ColumnHeader();
            colProductProgress = new ColumnHeader();
            colSyncStatus = new ColumnHeader();
            colLastSync = new ColumnHeader();
            colShopError = new ColumnHeader();
            grpSync = new GroupBox();
            pbSync = new ProgressBar();
            lblSyncPercent = new Label();
            lblSyncShop = new Label();
            lblSyncCount = new Label();
            grpDetection = new GroupBox();
            pbDetection = new ProgressBar();
            lblDetectionPercent = new Label();
            lblDetectionProgress = new Label();
            lblDetectionCurrent = new Label();
            grpOperationLog = new GroupBox();
            pnlOperationLogToolbar = new Panel();
            btnClearLog = new Button();
            rtbOperationLog = new RichTextBox();
            statusStrip = new StatusStrip();
            lblStatus = new ToolStripStatusLabel();
            clockTimer = new System.Windows.Forms.Timer(components);
            rootLayout.SuspendLayout();
            headerPanel.SuspendLayout();
            grpShops.SuspendLayout();
            grpSync.SuspendLayout();
            grpDetection.SuspendLayout();
            grpOperationLog.SuspendLayout();
            pnlOperationLogToolbar.SuspendLayout();
            statusStrip.SuspendLayout();
            SuspendLayout();

            rootLayout.ColumnCount = 1;
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rootLayout.Controls.Add(headerPanel, 0, 0);
            rootLayout.Controls.Add(grpShops, 0, 1);
            rootLayout.Controls.Add(grpSync, 0, 2);
            rootLayout.Controls.Add(grpDetection, 0, 3);
            rootLayout.Controls.Add(grpOperationLog, 0, 4);
            rootLayout.Controls.Add(statusStrip, 0, 5);
            rootLayout.Dock = DockStyle.Fill;
            // Sized as the client area, so right-anchored children measure their distance from the
            // edge they will really have: the clock and the clear-log button otherwise sit off-screen.
            rootLayout.Size = new Size(1177, 900);
            rootLayout.RowCount = 6;
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

            headerPanel.Controls.Add(btnBindShops);
            headerPanel.Controls.Add(btnSyncProducts);
            headerPanel.Controls.Add(btnStartDetection);
            headerPanel.Controls.Add(btnStop);
            headerPanel.Controls.Add(btnViewResults);
            headerPanel.Controls.Add(btnSettings);
            headerPanel.Controls.Add(lblClock);
            headerPanel.Controls.Add(lblSummary);
            headerPanel.Dock = DockStyle.Fill;

            btnBindShops.Location = new Point(12, 14);
            btnBindShops.Size = new Size(112, 36);
            btnBindShops.Text = "绑定店铺";
            btnBindShops.UseVisualStyleBackColor = true;
            btnBindShops.Click += btnBindShops_Click;

            btnSyncProducts.Location = new Point(132, 14);
            btnSyncProducts.Size = new Size(126, 36);
            btnSyncProducts.Text = "同步所有商品";
            btnSyncProducts.UseVisualStyleBackColor = true;
            btnSyncProducts.Click += btnSyncProducts_Click;

            btnStartDetection.Location = new Point(266, 14);
            btnStartDetection.Size = new Size(112, 36);
            btnStartDetection.Text = "开始检测";
            btnStartDetection.UseVisualStyleBackColor = true;
            btnStartDetection.Click += btnStartDetection_Click;

            btnStop.Enabled = false;
            btnStop.Location = new Point(386, 14);
            btnStop.Size = new Size(112, 36);
            btnStop.Text = "停止任务";
            btnStop.UseVisualStyleBackColor = true;
            btnStop.Click += btnStop_Click;

            btnViewResults.Location = new Point(506, 14);
            btnViewResults.Size = new Size(126, 36);
            btnViewResults.Text = "查看检测结果";
            btnViewResults.UseVisualStyleBackColor = true;
            btnViewResults.Click += btnViewResults_Click;

            btnSettings.Location = new Point(640, 14);
            btnSettings.Size = new Size(90, 36);
            btnSettings.Text = "设置";
            btnSettings.UseVisualStyleBackColor = true;
            btnSettings.Click += btnSettings_Click;

            lblClock.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblClock.Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold);
            lblClock.Location = new Point(927, 12);
            lblClock.Size = new Size(238, 28);
            lblClock.TextAlign = ContentAlignment.MiddleRight;

            lblSummary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblSummary.Location = new Point(12, 58);
            lblSummary.Size = new Size(1153, 20);
            lblSummary.Text = "店铺 0 | 本地商品 0 | 规则未加载";

            grpShops.Controls.Add(lvShops);
            grpShops.Dock = DockStyle.Fill;
            grpShops.Text = "店铺与同步状态";

            lvShops.Columns.AddRange(new[]
            {
                colNo, colShopName, colClientId, colShopEnabled,
                colProductProgress, colSyncStatus, colLastSync, colShopError
            });
            lvShops.Dock = DockStyle.Fill;
            lvShops.FullRowSelect = true;
            lvShops.GridLines = true;
            lvShops.HideSelection = false;
            lvShops.View = View.Details;
            lvShops.VirtualMode = true;
            lvShops.RetrieveVirtualItem += lvShops_RetrieveVirtualItem;

            colNo.Text = "序号";
            colNo.Width = 55;
            colShopName.Text = "店铺名称";
            colShopName.Width = 210;
            colClientId.Text = "ClientId";
            colClientId.Width = 145;
            colShopEnabled.Text = "授权状态";
            colShopEnabled.Width = 90;
            colProductProgress.Text = "商品进度";
            colProductProgress.Width = 120;
            colSyncStatus.Text = "同步状态";
            colSyncStatus.Width = 95;
            colLastSync.Text = "最后同步";
            colLastSync.Width = 155;
            colShopError.Text = "提示";
            colShopError.Width = 360;

            grpSync.Dock = DockStyle.Fill;
            grpSync.Text = "商品同步进度（按店铺）";
            lblSyncShop.Text = "尚未开始同步";
            lblSyncCount.Text = "当前店铺 0 个，累计 0 个商品";
            ConfigureProgressLayout(grpSync, pbSync, lblSyncPercent, lblSyncShop, lblSyncCount);

            grpDetection.Dock = DockStyle.Fill;
            grpDetection.Text = "违禁品检测进度（按商品）";
            lblDetectionProgress.Text = "尚未开始检测";
            ConfigureProgressLayout(grpDetection, pbDetection, lblDetectionPercent,
                lblDetectionProgress, lblDetectionCurrent);

            grpOperationLog.Controls.Add(rtbOperationLog);
            grpOperationLog.Controls.Add(pnlOperationLogToolbar);
            grpOperationLog.Dock = DockStyle.Fill;
            grpOperationLog.Text = "实时操作日志";

            pnlOperationLogToolbar.Controls.Add(btnClearLog);
            pnlOperationLogToolbar.Dock = DockStyle.Top;
            pnlOperationLogToolbar.Size = new Size(1165, 36);

            btnClearLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClearLog.Location = new Point(1062, 3);
            btnClearLog.Size = new Size(92, 29);
            btnClearLog.Text = "清空日志";
            btnClearLog.UseVisualStyleBackColor = true;
            btnClearLog.Click += btnClearLog_Click;

            rtbOperationLog.BackColor = SystemColors.Window;
            rtbOperationLog.BorderStyle = BorderStyle.FixedSingle;
            rtbOperationLog.Dock = DockStyle.Fill;
            rtbOperationLog.Font = new Font("Microsoft YaHei UI", 9F);
            rtbOperationLog.HideSelection = false;
            rtbOperationLog.ReadOnly = true;
            rtbOperationLog.ScrollBars = RichTextBoxScrollBars.Both;
            rtbOperationLog.WordWrap = false;

            statusStrip.Items.AddRange(new ToolStripItem[] { lblStatus });
            statusStrip.SizingGrip = false;
            lblStatus.Text = "就绪";

            clockTimer.Interval = 1000;
            clockTimer.Tick += clockTimer_Tick;

            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1177, 900);
            Controls.Add(rootLayout);
            Font = new Font("Microsoft YaHei UI", 9F);
            MinimumSize = new Size(1000, 780);
            Height = 800;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "JALNENIA 违禁品检测工具";
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;

            rootLayout.ResumeLayout(false);
            rootLayout.PerformLayout();
            headerPanel.ResumeLayout(false);
            grpShops.ResumeLayout(false);
            grpSync.ResumeLayout(false);
            grpDetection.ResumeLayout(false);
            grpOperationLog.ResumeLayout(false);
            pnlOperationLogToolbar.ResumeLayout(false);
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            ResumeLayout(false);
        }
    }
}
