/*
 * A modal dialog that checks a back-office secret against the server and lists the shops it
 * returns, then on confirmation saves them and hands the session to the caller's API client. Fetch
 * runs on a private client built from the caller's base URL. It fills Shops, _boundSecret and
 * _boundOutput, which Confirm then reads. Confirm saves through the injected delegate or, if none
 * was given, through the repository and secret store. It then copies the bearer token and secret
 * to the caller's client. One cancellation source and the busy flag control closing while a
 * request is in flight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;

namespace JALNENIA.Prohibited.Check.Forms
{
    public class BindShopForm : Form
    {
        /// <summary>
        /// Private client that logs to this dialog's log box and is disposed with the form; the
        /// caller's client is only updated on a successful confirm and never disposed here.
        /// </summary>
        private readonly LzApiClient _apiClient;
        private readonly LzApiClient _targetClient;
        private readonly ShopRepository _shopRepository;
        private readonly SecretStore _secretStore;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly BufferedOperationLog _operationLog;
        private bool _busy;
        private string _boundSecret;
        private BindClientOutput _boundOutput;
        /// <summary>
        /// When set, this delegate replaces the repository upsert and the secret save or clear.
        /// </summary>
        private readonly Func<BindClientOutput, string, bool, CancellationToken, Task> _saveBinding;
        /// <summary>
        /// Created on each idle-to-busy change and completed when busy ends, so RequestCloseAsync
        /// can wait for the running operation.
        /// </summary>
        private TaskCompletionSource<bool> _idleCompletion;
        private IContainer components;
        private Label lblSecret;
        private TextBox txtSecret;
        private CheckBox chkRemember;
        private Button btnFetch;
        private Button btnConfirm;
        private Button btnCancel;
        private Label lblMessage;
        private DataGridView gridShops;
        private RichTextBox rtbBindLog;

        public BindShopForm(LzApiClient apiClient, SecretStore secretStore,
            ShopRepository shopRepository = null,
            Func<BindClientOutput, string, bool, CancellationToken, Task> saveBinding = null)
        {
            InitializeComponent();
            _targetClient = apiClient;
            _secretStore = secretStore;
            _shopRepository = shopRepository;
            _saveBinding = saveBinding;
            _operationLog = new BufferedOperationLog(rtbBindLog);
            _apiClient = new LzApiClient(apiClient.BaseUrl,
                null, _operationLog);
            Shops = new List<ShopCredential>();
            // A previously saved secret pre-fills the box; a blank or null result leaves it empty.
            string existing = _secretStore?.Load();
            if (!string.IsNullOrWhiteSpace(existing)) txtSecret.Text = existing;
        }
        public IReadOnlyList<ShopCredential> Shops { get; private set; }
        public string BoundSecret { get { return _boundSecret; } }

        private async void btnFetch_Click(object sender, EventArgs e)
        {
            string secret = txtSecret.Text.Trim();
            if (string.IsNullOrWhiteSpace(secret))
            {
                MessageBox.Show(this, "请输入青禾后台密钥。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Earlier results are cleared before the request so Confirm cannot commit shops or a
            // secret from an earlier fetch if this one fails. Shops is emptied before the row
            // count drops, and the bounds check in CellValueNeeded covers any refresh in between.
            SetBusy(true);
            btnConfirm.Enabled = false;
            Shops = new List<ShopCredential>();
            _boundSecret = null;
            _boundOutput = null;
            gridShops.RowCount = 0;
            lblMessage.Text = "正在验证密钥并获取店铺...";
            OperationLogReporter.Info(_operationLog, "店铺绑定", "正在验证后台密钥并获取店铺。");
            try
            {
                var input = new BindClientInput
                {
                    MachineId = SecretStore.GetMachineId(),
                    AppVersion = Application.ProductVersion
                };
                var result = await Task.Run(async () =>
                {
                    var output = await _apiClient
                        .BindAsync(secret, input, _cts.Token)
                        .ConfigureAwait(false);
                    if (output != null && output.Success)
                    {
                        // Null entries are dropped, and duplicate ShopIds keep only their first
                        // occurrence. The rest is sorted by name, then id. For example, two rows
                        // with id 7 and a null entry give one row.
                        output.Shops = (output.Shops ?? new List<ShopCredential>())
                            .Where(t => t != null)
                            .GroupBy(t => t.ShopId)
                            .Select(t => t.First())
                            .OrderBy(t => t.ShopName)
                            .ThenBy(t => t.ShopId)
                            .ToList();
                    }
                    return output;
                }, _cts.Token);
                // If the form began closing while the request ran, the result is discarded here
                // and the cancel branch runs instead.
                _cts.Token.ThrowIfCancellationRequested();
                if (result == null || !result.Success)
                {
                    throw new InvalidOperationException(
                        result == null ? "接口无响应。" : result.Message);
                }
                Shops = result.Shops ?? new List<ShopCredential>();
                gridShops.RowCount = Shops.Count;
                gridShops.Invalidate();
                _boundSecret = secret;
                _boundOutput = result;
                lblMessage.Text = string.Format("绑定成功：{0}，共获取 {1} 家店铺，可用 {2} 家。",
                    result.AdminName, Shops.Count,
                    Shops.Count(t => t.Enabled));
                btnConfirm.Enabled = true;
                OperationLogReporter.Info(
                    _operationLog,
                    "店铺绑定",
                    "列表已加载；执行商品操作时再逐店获取Ozon凭据。");
                OperationLogReporter.Success(_operationLog, "店铺绑定",
                    string.Format("绑定成功，账号 {0}，店铺 {1} 家，可用 {2} 家。",
                    result.AdminName, Shops.Count,
                    Shops.Count(t => t.Enabled)));
            }
            catch (OperationCanceledException)
            {
                lblMessage.Text = "操作已取消。";
                OperationLogReporter.Warning(_operationLog, "店铺绑定", "绑定操作已取消。");
            }
            catch (Exception ex)
            {
                // Confirm stays disabled after a failure, so a new fetch must succeed before
                // anything can be saved.
                btnConfirm.Enabled = false;
                lblMessage.Text = "获取失败：" + ex.Message;
                OperationLogReporter.Error(_operationLog, "店铺绑定",
                    "绑定失败：" + ex.Message);
                MessageBox.Show(this, ex.Message, "绑定失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false); }
        }

        private async void btnConfirm_Click(object sender, EventArgs e)
        {
            // _busy blocks a second click while a save is running, and a missing bound secret
            // means no successful fetch has happened yet.
            if (Shops == null || _busy || string.IsNullOrWhiteSpace(_boundSecret)) return;
            SetBusy(true);
            btnConfirm.Enabled = false;
            bool remember = chkRemember.Checked;
            try
            {
                OperationLogReporter.Info(_operationLog, "店铺绑定",
                    string.Format("正在保存 {0} 家店铺到SQLite。", Shops.Count));
                if (_saveBinding != null)
                {
                    await _saveBinding(_boundOutput, _boundSecret,
                        remember, _cts.Token);
                }
                else
                {
                    await Task.Run(() =>
                    {
                        _shopRepository?.Upsert(Shops);
                        if (remember) _secretStore.Save(_boundSecret);
                        else _secretStore.Clear();
                    });
                }
                // These two calls run only after saving succeeded, so a failed save leaves the
                // caller's client untouched.
                _targetClient.SetBearerToken(_apiClient.BearerToken);
                _targetClient.SetSessionSecret(_boundSecret);
                // Busy is cleared before Close so that OnFormClosing does not cancel the close.
                SetBusy(false);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                lblMessage.Text = "保存失败：" + ex.Message;
                OperationLogReporter.Error(_operationLog, "店铺绑定",
                    lblMessage.Text);
                SetBusy(false);
                // Retry is allowed only if the form is not already shutting down.
                btnConfirm.Enabled = !_cts.IsCancellationRequested;
            }
        }

        /// <summary>
        /// The grid runs in virtual mode, so every cell is read from Shops on demand; columns 0 to
        /// 3 match the order they are added in InitializeComponent.
        /// </summary>
        private void gridShops_CellValueNeeded(object sender,
            DataGridViewCellValueEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= Shops.Count) return;
            ShopCredential shop = Shops[e.RowIndex];
            switch (e.ColumnIndex)
            {
                case 0: e.Value = shop.ShopId; break;
                case 1: e.Value = shop.ShopName; break;
                case 2: e.Value = Mask(shop.ClientId); break;
                case 3: e.Value = shop.Enabled ? "可用（凭据按需获取）" : "不可用"; break;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While an operation runs, the first close attempt only cancels it; the operation's
            // finally block clears busy, and a later close then goes through.
            if (_busy)
            {
                e.Cancel = true;
                _cts.Cancel();
                lblMessage.Text = "正在结束当前操作，请稍后关闭。";
                return;
            }
            _cts.Cancel();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The token source is disposed only here, after closing cancelled it, so no running
            // handler can still be waiting to cancel it.
            _cts.Dispose();
            base.OnFormClosed(e);
        }

        private void SetBusy(bool busy)
        {
            if (busy && !_busy)
            {
                _idleCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
            _busy = busy;
            // Once cancellation has been requested, Fetch stays disabled even after busy ends.
            btnFetch.Enabled = !busy && !_cts.IsCancellationRequested;
            btnCancel.Enabled = true;
            txtSecret.Enabled = !busy;
            chkRemember.Enabled = !busy;
            UseWaitCursor = busy;
            if (!busy) _idleCompletion?.TrySetResult(true);
        }

        /// <summary>
        /// Cancels any running work, waits for it to report idle, then closes. If the form was
        /// never busy, or is already idle, the wait ends at once.
        /// </summary>
        internal async Task RequestCloseAsync()
        {
            if (IsDisposed) return;
            _cts.Cancel();
            // Continuations run asynchronously, so this await never resumes inside the SetBusy
            // call that completes it.
            if (_idleCompletion != null) await _idleCompletion.Task;
            if (!IsDisposed) Close();
        }

        /// <summary>
        /// Keeps the first and last two characters and stars the rest: "ABCDEFGH" becomes
        /// "AB****GH". Values of four or fewer characters are shown unchanged, and null shows as
        /// empty.
        /// </summary>
        private static string Mask(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length <= 4) return value ?? string.Empty;
            return value.Substring(0, 2) + new string('*', value.Length - 4) + value.Substring(value.Length - 2);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The log writes to a control owned by this form, so it is disposed along with the
                // private client before the container releases the controls.
                _operationLog?.Dispose();
                _apiClient?.Dispose();
            }
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// The grid has no bound data source and unsortable columns, because rows come only from
        /// CellValueNeeded indexed into Shops. Enter triggers Fetch, while Escape and Cancel close
        /// the dialog with a Cancel result.
        /// </summary>
        private void InitializeComponent()
        {
            lblSecret = new Label(); txtSecret = new TextBox(); chkRemember = new CheckBox();
            btnFetch = new Button(); btnConfirm = new Button(); btnCancel = new Button();
            lblMessage = new Label(); gridShops = new DataGridView(); rtbBindLog = new RichTextBox();
            ((ISupportInitialize)gridShops).BeginInit(); SuspendLayout();
            lblSecret.AutoSize = true; lblSecret.Location = new Point(16, 20); lblSecret.Text = "青禾后台密钥：";
            txtSecret.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtSecret.Location = new Point(126, 16); txtSecret.Size = new Size(492, 25);
            txtSecret.UseSystemPasswordChar = true;
            chkRemember.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            chkRemember.AutoSize = true; chkRemember.Checked = true;
            chkRemember.CheckState = CheckState.Checked; chkRemember.Location = new Point(632, 18);
            chkRemember.Text = "加密保存";
            btnFetch.Anchor = AnchorStyles.Top | AnchorStyles.Right; btnFetch.Location = new Point(746, 12);
            btnFetch.Size = new Size(118, 33); btnFetch.Text = "获取店铺"; btnFetch.UseVisualStyleBackColor = true;
            btnFetch.Click += btnFetch_Click;
            lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblMessage.Location = new Point(16, 53); lblMessage.Size = new Size(848, 24);
            lblMessage.Text = "输入密钥后获取当前账号下的全部店铺。";
            gridShops.AllowUserToAddRows = false;
            gridShops.AllowUserToDeleteRows = false; gridShops.AllowUserToResizeRows = false;
            gridShops.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gridShops.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridShops.BackgroundColor = SystemColors.Window;
            gridShops.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridShops.Location = new Point(16, 80); gridShops.MultiSelect = false;
            gridShops.ReadOnly = true; gridShops.RowHeadersVisible = false;
            gridShops.SelectionMode = DataGridViewSelectionMode.FullRowSelect; gridShops.Size = new Size(848, 262);
            gridShops.VirtualMode = true;
            gridShops.AutoGenerateColumns = false;
            gridShops.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            gridShops.Columns.Add("ShopId", "店铺ID");
            gridShops.Columns.Add("ShopName", "店铺名称");
            gridShops.Columns.Add("ClientId", "ClientId");
            gridShops.Columns.Add("Status", "授权状态");
            foreach (DataGridViewColumn column in gridShops.Columns)
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            gridShops.CellValueNeeded += gridShops_CellValueNeeded;
            rtbBindLog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            rtbBindLog.Location = new Point(16, 350);
            rtbBindLog.Size = new Size(848, 112);
            rtbBindLog.ReadOnly = true;
            rtbBindLog.DetectUrls = false;
            rtbBindLog.BackColor = SystemColors.Window;
            btnConfirm.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; btnConfirm.Enabled = false;
            btnConfirm.Location = new Point(652, 476); btnConfirm.Size = new Size(102, 34);
            btnConfirm.Text = "确认绑定"; btnConfirm.UseVisualStyleBackColor = true;
            btnConfirm.Click += btnConfirm_Click;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel; btnCancel.Location = new Point(762, 476);
            btnCancel.Size = new Size(102, 34); btnCancel.Text = "取消"; btnCancel.UseVisualStyleBackColor = true;
            AcceptButton = btnFetch; CancelButton = btnCancel; AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font; ClientSize = new Size(882, 526);
            Controls.Add(lblSecret); Controls.Add(txtSecret); Controls.Add(chkRemember); Controls.Add(btnFetch);
            Controls.Add(lblMessage); Controls.Add(gridShops); Controls.Add(rtbBindLog);
            Controls.Add(btnConfirm); Controls.Add(btnCancel); Font = new Font("Microsoft YaHei UI", 9F);
            MinimizeBox = false; MinimumSize = new Size(760, 460); ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent; Text = "绑定青禾后台店铺";
            ((ISupportInitialize)gridShops).EndInit(); ResumeLayout(false); PerformLayout();
        }
    }
}
