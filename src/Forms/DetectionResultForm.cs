/*
 * Shows risk-flagged, non-archived products in a filtered, paged grid and lets the user archive,
 * delete, export to CSV, copy identifiers or open a product page. A background load fills
 * `_products`. `RebuildFilteredProducts` narrows it into `_filteredProducts`, and
 * `RefreshCurrentPage` writes one page of that list into the grid, with `_rowMap` linking product
 * ids to the rows on screen. Selection is kept by product id in `_selectedProductIds`, so it
 * survives page changes, but applying a filter clears it. `_busy`, `_loading` and
 * `_refreshRequested` work together: reload requests that arrive during busy work are deferred,
 * and a one-second timer performs them later. A host closes the form through `RequestCloseAsync`,
 * which cancels both token sources and waits for pending work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Models;
using JALNENIA.Prohibited.Check.Services;

namespace JALNENIA.Prohibited.Check.Forms
{
    /// <summary>
    /// Each handler below runs on the UI thread; only the product loader and the CSV export run on
    /// pool threads.
    /// </summary>
    public class DetectionResultForm : Form
    {
        private readonly ProductRepository _productRepository;
        private readonly ProductActionService _actionService;
        /// <summary>
        /// Maps a product id to its grid row for the visible page only. It is cleared and refilled
        /// on every page refresh.
        /// </summary>
        private readonly Dictionary<long, DataGridViewRow> _rowMap = new Dictionary<long, DataGridViewRow>();
        /// <summary>
        /// Holds every loaded product that is not archived, keyed by `Id`. Filtering, context-menu
        /// lookups and checked-product collection all read from here.
        /// </summary>
        private readonly Dictionary<long, ProductRecord> _products = new Dictionary<long, ProductRecord>();
        /// <summary>
        /// Selected product ids, which can span several pages. Rebuilding the filter prunes ids
        /// that no longer match, and `ApplyFilters` empties the set.
        /// </summary>
        private readonly HashSet<long> _selectedProductIds = new HashSet<long>();
        /// <summary>
        /// Runs inside `Task.Run` on a pool thread, so it must not touch any control.
        /// </summary>
        private readonly Func<CancellationToken, List<ProductRecord>> _loadProducts;
        /// <summary>
        /// Used for the archive confirmation and for action summaries, so the internal constructor
        /// can replace `MessageBox` with another prompt.
        /// </summary>
        private readonly Func<string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> _showMessage;
        /// <summary>
        /// Polls once per second for a deferred refresh (see `LiveRefreshTimer_Tick`).
        /// </summary>
        private readonly System.Windows.Forms.Timer _liveRefreshTimer;
        private IReadOnlyDictionary<long, ShopCredential> _shops;
        /// <summary>
        /// Cancels archive and delete calls. `SetBusy` replaces it when a new busy phase begins
        /// after an earlier cancel.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// The most recent load. It starts completed, so `WaitForPendingWorkAsync` can await it
        /// before any load has run.
        /// </summary>
        private Task _loadTask = Task.CompletedTask;
        /// <summary>
        /// Cancels only the product load. It is readonly and is cancelled once the form is closing.
        /// </summary>
        private readonly CancellationTokenSource _loadCts = new CancellationTokenSource();
        /// <summary>
        /// True during export, during archive confirmation and execution, and during deletion. It
        /// disables most controls.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while `LoadResultsCoreAsync` runs. It is kept apart from `_busy` so filters and
        /// paging stay usable during a background load.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set when a reload is asked for while one cannot start. `LiveRefreshTimer_Tick` consumes
        /// it.
        /// </summary>
        private bool _refreshRequested;
        private bool _closed;
        /// <summary>
        /// Suppresses the filter and page-size handlers while the code changes combo selections
        /// itself.
        /// </summary>
        private bool _updatingFilters;
        /// <summary>
        /// Stops the select-all checkbox and the cell-value handler from re-triggering each other,
        /// and stops page rebuilds from altering the selection.
        /// </summary>
        private bool _updatingSelection;
        /// <summary>
        /// Changes only on Apply, Enter or Reset, so typing alone does not filter.
        /// </summary>
        private string _appliedKeyword = string.Empty;
        /// <summary>
        /// 1-based page number. `RefreshCurrentPage` and `ChangePage` clamp it to the page range.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 50;
        private List<ProductRecord> _filteredProducts = new List<ProductRecord>();
        /// <summary>
        /// Product id the context menu was opened on; 0 means none.
        /// </summary>
        private long _contextProductId;
        /// <summary>
        /// Completed when the current busy phase ends. `WaitForPendingWorkAsync` awaits it.
        /// </summary>
        private TaskCompletionSource<bool> _idleCompletion;
        /// <summary>
        /// Set by `RequestCloseAsync`. It blocks new actions and suppresses result dialogs.
        /// </summary>
        private bool _closingForHost;
        /// <summary>
        /// Guards the `Disposed` handler so the token sources are cancelled and disposed only once.
        /// </summary>
        private bool _resourcesDisposed;

        /// <summary>
        /// Owns the timer and the context menu, so `Dispose` releases them.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel topPanel;
        private System.Windows.Forms.CheckBox chkSelectAll;
        private System.Windows.Forms.Button btnBatchArchive;
        private System.Windows.Forms.Button btnBatchDelete;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnExport;
        private System.Windows.Forms.Label lblResultSummary;
        private System.Windows.Forms.Panel filterPanel;
        private System.Windows.Forms.Label lblStatusFilter;
        private System.Windows.Forms.ComboBox cmbStatusFilter;
        private System.Windows.Forms.Label lblShopFilter;
        private System.Windows.Forms.ComboBox cmbShopFilter;
        private System.Windows.Forms.Label lblKeywordFilter;
        private System.Windows.Forms.TextBox txtKeywordFilter;
        private System.Windows.Forms.Button btnApplyFilter;
        private System.Windows.Forms.Button btnResetFilter;
        private System.Windows.Forms.Panel pagingPanel;
        private System.Windows.Forms.Label lblPageInfo;
        private System.Windows.Forms.Button btnFirstPage;
        private System.Windows.Forms.Button btnPreviousPage;
        private System.Windows.Forms.Button btnNextPage;
        private System.Windows.Forms.Button btnLastPage;
        private System.Windows.Forms.Label lblPageSize;
        private System.Windows.Forms.ComboBox cmbPageSize;
        private System.Windows.Forms.Label lblJumpPage;
        private System.Windows.Forms.NumericUpDown nudPageNumber;
        private System.Windows.Forms.Button btnGoPage;
        private System.Windows.Forms.Label lblSelectedCount;
        private System.Windows.Forms.DataGridView gridResults;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colSelected;
        private System.Windows.Forms.DataGridViewTextBoxColumn colShop;
        private System.Windows.Forms.DataGridViewTextBoxColumn colName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colOfferId;
        private System.Windows.Forms.DataGridViewTextBoxColumn colSku;
        private System.Windows.Forms.DataGridViewTextBoxColumn colCheckStatus;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRiskType;
        private System.Windows.Forms.DataGridViewTextBoxColumn colMatchedSource;
        private System.Windows.Forms.DataGridViewTextBoxColumn colMatchedValue;
        private System.Windows.Forms.DataGridViewTextBoxColumn colReason;
        private System.Windows.Forms.DataGridViewTextBoxColumn colOzonStatus;
        private System.Windows.Forms.DataGridViewTextBoxColumn colCheckTime;
        private System.Windows.Forms.DataGridViewButtonColumn colCopySku;
        private System.Windows.Forms.DataGridViewButtonColumn colCopyOfferId;
        private System.Windows.Forms.DataGridViewButtonColumn colViewSku;
        private System.Windows.Forms.DataGridViewButtonColumn colArchive;
        private System.Windows.Forms.ContextMenuStrip resultContextMenu;
        private System.Windows.Forms.ToolStripMenuItem menuOpenOzon;
        private System.Windows.Forms.ToolStripSeparator menuOpenSeparator;
        private System.Windows.Forms.ToolStripMenuItem menuCopyOfferId;
        private System.Windows.Forms.ToolStripMenuItem menuCopySku;
        private System.Windows.Forms.ToolStripSeparator menuArchiveSeparator;
        private System.Windows.Forms.ToolStripMenuItem menuArchive;

        /// <summary>
        /// Passes null loader and null prompt, so the repository query and `MessageBox` are used.
        /// </summary>
        public DetectionResultForm(
            ProductRepository productRepository,
            ProductActionService actionService,
            IReadOnlyDictionary<long, ShopCredential> shops)
            : this(productRepository, actionService, shops, null, null)
        {
        }

        /// <summary>
        /// `loadProducts` and `showMessage` replace the repository query and the message box.
        /// Either can be null to keep the default.
        /// </summary>
        internal DetectionResultForm(
            ProductRepository productRepository,
            ProductActionService actionService,
            IReadOnlyDictionary<long, ShopCredential> shops,
            Func<CancellationToken, List<ProductRecord>> loadProducts,
            Func<string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> showMessage = null)
        {
            // Must run first, because the following lines set visibility and position on the
            // controls it creates.
            InitializeComponent();
            _productRepository = productRepository;
            _actionService = actionService;
            _showMessage = showMessage ?? ((text, title, buttons, icon) => MessageBox.Show(this, text, title, buttons, icon));
            // The chained assignment shows or hides the batch button, the grid column, the menu
            // item and its separator together, according to `ArchiveEnabled`.
            btnBatchArchive.Visible = colArchive.Visible = menuArchive.Visible = menuArchiveSeparator.Visible = _actionService.ArchiveEnabled;
            btnBatchDelete.Visible = _actionService.DeleteEnabled;
            // The buttons shift left to close gaps. With archive off and delete on, delete takes
            // archive's Left of 110 and its Right becomes 236. Refresh then lands at 244, export
            // at 342 and the summary label at 480.
            btnBatchDelete.Left = _actionService.ArchiveEnabled ? btnBatchArchive.Right + 8 : btnBatchArchive.Left;
            btnRefresh.Left = _actionService.DeleteEnabled ? btnBatchDelete.Right + 8 : (_actionService.ArchiveEnabled ? btnBatchArchive.Right + 8 : btnBatchArchive.Left);
            btnExport.Left = btnRefresh.Right + 8;
            lblResultSummary.Left = btnExport.Right + 12;
            // Clamped at 0 so a narrow panel cannot produce a negative width.
            lblResultSummary.Width = Math.Max(0, topPanel.ClientSize.Width - lblResultSummary.Left - 12);
            _loadProducts = loadProducts ?? _productRepository.GetRiskProductSummaries;
            _shops = shops ?? new Dictionary<long, ShopCredential>();
            // Added to `components`, so the `Dispose` override releases it.
            _liveRefreshTimer = new System.Windows.Forms.Timer(components) { Interval = 1000 };
            _liveRefreshTimer.Tick += LiveRefreshTimer_Tick;
            _liveRefreshTimer.Start();
            // Runs once the form is disposed, however it closed. Both token sources are cancelled
            // before they are disposed.
            Disposed += delegate
            {
                if (_resourcesDisposed)
                {
                    return;
                }
                _resourcesDisposed = true;
                _closed = true;
                _loadCts.Cancel();
                _loadCts.Dispose();
                _cts.Cancel();
                _cts.Dispose();
            };
            // Runs last, with `_updatingFilters` set inside, so filling the combos does not
            // trigger filtering before any data exists.
            InitializeFilters();
        }

        /// <summary>
        /// Takes effect on the next archive or delete call; it does not reload. A null argument
        /// becomes an empty map.
        /// </summary>
        public void UpdateShops(IReadOnlyDictionary<long, ShopCredential> shops)
        {
            _shops = shops ?? new Dictionary<long, ShopCredential>();
        }

        /// <summary>
        /// Defers to the timer while an action is busy. Otherwise it starts a load and discards the
        /// task, since `ReloadAsync` folds overlapping loads together.
        /// </summary>
        public void Reload()
        {
            if (_closed || IsDisposed || Disposing)
            {
                return;
            }
            if (_busy)
            {
                RequestRefresh();
            }
            else
            {
                // The load catches its own exceptions, so discarding the task loses no unhandled
                // error.
                _ = ReloadAsync();
            }
        }

        /// <summary>
        /// Only raises the flag. `LiveRefreshTimer_Tick` performs the reload once the form is idle.
        /// </summary>
        public void RequestRefresh()
        {
            if (!_closed && !IsDisposed && !Disposing)
            {
                _refreshRequested = true;
            }
        }

        /// <summary>
        /// Returns the load task, or a completed task once the form is closed.
        /// </summary>
        public Task ReloadAsync()
        {
            if (_closed || IsDisposed || Disposing)
            {
                return Task.CompletedTask;
            }
            // A load is already running. Callers get the in-flight task, and the flag schedules
            // one more load after it ends.
            if (_loading)
            {
                _refreshRequested = true;
                return _loadTask;
            }
            _refreshRequested = false;
            _loading = true;
            // Keeps the current busy value but refreshes enablement with `_loading` now true,
            // which disables refresh, batch actions and export, and shows the loading text.
            SetBusy(_busy, "正在后台加载检测结果，可继续操作或关闭窗口...");
            _loadTask = LoadResultsCoreAsync(_loadCts.Token);
            return _loadTask;
        }

        /// <summary>
        /// Loads off the UI thread and resumes on the UI thread after the await. On success it
        /// replaces `_products`, prunes the selection and redraws. On failure it keeps the previous
        /// list. The `finally` block always clears `_loading`.
        /// </summary>
        private async Task LoadResultsCoreAsync(CancellationToken token)
        {
            try
            {
                // The token is passed both to the loader and to `Task.Run`. `Task.Run` uses it
                // only to skip starting when cancellation was already requested.
                List<ProductRecord> products = await Task.Run(() => _loadProducts(token), token);
                // The form may have closed while the loader ran, so nothing is written to controls
                // in that case.
                if (_closed || IsDisposed || Disposing || token.IsCancellationRequested)
                {
                    return;
                }
                // Cleared only after a successful load, which is why a failed load leaves the old
                // rows in place.
                _products.Clear();
                foreach (ProductRecord product in products.Where(t => !t.IsArchived))
                {
                    _products[product.Id] = product;
                }
                // Drops selected ids whose products are gone or now archived.
                _selectedProductIds.RemoveWhere(id => !_products.ContainsKey(id));
                // Must precede `RebuildFilteredProducts`, which reads the selected shop from this
                // combo.
                RefreshShopFilterOptions();
                RebuildFilteredProducts();
                RefreshCurrentPage();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!_closed && !IsDisposed && !Disposing)
                {
                    lblResultSummary.Text = "结果加载失败，已保留原列表，请点击刷新重试：" + ex.Message;
                }
            }
            finally
            {
                // Runs on success, cancel and failure, so a later `ReloadAsync` can start.
                _loading = false;
                if (!_closed && !IsDisposed && !Disposing)
                {
                    SetBusy(_busy, null);
                }
            }
        }

        /// <summary>
        /// Reloads only when a refresh is pending and nothing is loading or busy. It also waits
        /// while the context menu is open or a cell is in edit mode, because a reload clears and
        /// rebuilds the grid rows.
        /// </summary>
        private void LiveRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (_refreshRequested && !_loading && !_busy && !resultContextMenu.Visible && !gridResults.IsCurrentCellInEditMode)
            {
                Reload();
            }
        }

        /// <summary>
        /// Reuses the mapped row if there is one, otherwise appends a new row. `Tag` holds the
        /// product, and the click, menu and selection handlers read it back from there.
        /// </summary>
        private void AddOrUpdateVisibleRow(ProductRecord product)
        {
            DataGridViewRow row;
            if (!_rowMap.TryGetValue(product.Id, out row))
            {
                int index = gridResults.Rows.Add();
                row = gridResults.Rows[index];
                _rowMap[product.Id] = row;
            }
            row.Tag = product;
            // The checkbox reflects `_selectedProductIds`, so a selection made on another page
            // shows again when the user returns.
            row.Cells["Selected"].Value = _selectedProductIds.Contains(product.Id);
            row.Cells["Shop"].Value = product.ShopName;
            row.Cells["ProductName"].Value = product.Name;
            row.Cells["OfferId"].Value = product.OfferId;
            // A SKU of zero or below is shown blank, and the copy and open actions treat it as
            // missing.
            row.Cells["Sku"].Value = product.Sku <= 0 ? string.Empty : product.Sku.ToString();
            row.Cells["CheckStatus"].Value = product.DisplayCheckStatus;
            row.Cells["RiskType"].Value = product.RiskType;
            row.Cells["MatchedSource"].Value = product.MatchedSource;
            row.Cells["MatchedValue"].Value = product.MatchedValue;
            row.Cells["Reason"].Value = product.CheckReason;
            row.Cells["OzonStatus"].Value = product.OzonStatus;
            row.Cells["CheckTime"].Value = product.LastCheckedAt.HasValue ? product.LastCheckedAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty;
            // Blocked products get one background colour; every other status shares the second.
            row.DefaultCellStyle.BackColor = product.CheckStatus == ProductCheckStatus.Blocked ? System.Drawing.Color.MistyRose : System.Drawing.Color.LemonChiffon;
        }

        /// <summary>
        /// Acts on every selected product across all pages, not only the visible rows. Its
        /// confirmation goes through `ConfirmArchiveSelectionAsync`.
        /// </summary>
        private async void btnBatchArchive_Click(object sender, EventArgs e)
        {
            if (!_actionService.ArchiveEnabled || _busy || _loading || _closingForHost) return;
            List<ProductRecord> products = GetCheckedProducts();
            if (products.Count == 0)
            {
                MessageBox.Show(this, "请先选择需要归档的商品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await ConfirmArchiveSelectionAsync(products, "确认将选中的 " + products.Count + " 个商品提交到Ozon归档吗？");
        }

        /// <summary>
        /// Asks for a Yes/No warning first. Only Yes proceeds to `ExecuteDeleteAsync`.
        /// </summary>
        private async void btnBatchDelete_Click(object sender, EventArgs e)
        {
            if (!_actionService.DeleteEnabled || _busy || _loading || _closingForHost) return;
            List<ProductRecord> products = GetCheckedProducts();
            if (products.Count == 0)
            {
                MessageBox.Show(this, "请先选择需要删除的商品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string message = "永久删除受Ozon商品状态限制，并且操作不可恢复。\r\n\r\n确认尝试删除选中的 " + products.Count + " 个商品吗？";
            if (MessageBox.Show(this, message, "永久删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            await ExecuteDeleteAsync(products);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            Reload();
        }

        /// <summary>
        /// Exports the whole filtered list, not just the current page, to a CSV file chosen by the
        /// user.
        /// </summary>
        private async void btnExport_Click(object sender, EventArgs e)
        {
            if (_busy || _closingForHost) return;
            // Snapshot copy, so a reload during the export cannot change what gets written.
            List<ProductRecord> exportProducts = _filteredProducts.ToList();
            if (exportProducts.Count == 0)
            {
                MessageBox.Show(this, "当前筛选条件没有可导出的数据。", "导出提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.AddExtension = true;
                dialog.DefaultExt = "csv";
                dialog.Filter = "CSV文件 (*.csv)|*.csv";
                dialog.FileName = "违禁品检测结果_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
                dialog.OverwritePrompt = true;
                dialog.Title = "导出当前筛选结果";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Set only after the dialog, so cancelling the dialog leaves the form state
                // untouched.
                SetBusy(true, "正在导出当前筛选的 " + exportProducts.Count + " 条数据...");
                try
                {
                    // `dialog` stays in scope until the export finishes, because its `FileName` is
                    // read again afterwards.
                    int count = await Task.Run(() => CsvExportService.Export(dialog.FileName, exportProducts));
                    lblResultSummary.Text = "导出完成，共 " + count + " 条：" + dialog.FileName;
                    // Skips the dialog when the host is closing the form.
                    if (!_closingForHost)
                    {
                        MessageBox.Show(this, "已导出 " + count + " 条当前筛选结果。\r\n\r\n" + dialog.FileName, "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    lblResultSummary.Text = "导出失败：" + ex.Message;
                    if (!_closingForHost)
                    {
                        MessageBox.Show(this, "导出失败：" + ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    SetBusy(false, null);
                }
            }
        }

        /// <summary>
        /// Applies to the rows on the current page only. The guard flag keeps
        /// `gridResults_CellValueChanged` from handling each cell this loop sets.
        /// </summary>
        private void chkSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingSelection)
            {
                return;
            }
            _updatingSelection = true;
            try
            {
                foreach (DataGridViewRow row in gridResults.Rows)
                {
                    ProductRecord product = row.Tag as ProductRecord;
                    if (product != null)
                    {
                        row.Cells["Selected"].Value = chkSelectAll.Checked;
                        if (chkSelectAll.Checked)
                        {
                            _selectedProductIds.Add(product.Id);
                        }
                        else
                        {
                            _selectedProductIds.Remove(product.Id);
                        }
                    }
                }
            }
            finally
            {
                _updatingSelection = false;
            }
            UpdateSummary();
        }

        /// <summary>
        /// Commits a checkbox edit at once, so `CellValueChanged` fires on the click rather than
        /// when focus leaves the cell.
        /// </summary>
        private void gridResults_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (gridResults.IsCurrentCellDirty && gridResults.CurrentCell != null && gridResults.Columns[gridResults.CurrentCell.ColumnIndex].Name == "Selected")
            {
                gridResults.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Syncs one checkbox change into `_selectedProductIds`, then recomputes the select-all
        /// state and the summary.
        /// </summary>
        private void gridResults_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_updatingSelection || e.RowIndex < 0 || e.ColumnIndex < 0 || gridResults.Columns[e.ColumnIndex].Name != "Selected")
            {
                return;
            }
            DataGridViewRow row = gridResults.Rows[e.RowIndex];
            ProductRecord product = row.Tag as ProductRecord;
            if (product == null)
            {
                return;
            }
            // A null cell value counts as unchecked.
            if (Convert.ToBoolean(row.Cells["Selected"].Value ?? false))
            {
                _selectedProductIds.Add(product.Id);
            }
            else
            {
                _selectedProductIds.Remove(product.Id);
            }
            UpdateSelectAllState();
            UpdateSummary();
        }

        /// <summary>
        /// The box is checked only when the page has rows and every product row on it is selected.
        /// The flag stops the checkbox handler from pushing that value back to all rows.
        /// </summary>
        private void UpdateSelectAllState()
        {
            _updatingSelection = true;
            try
            {
                chkSelectAll.Checked = gridResults.Rows.Count > 0 &&
                    gridResults.Rows.Cast<DataGridViewRow>()
                        .Select(t => t.Tag as ProductRecord)
                        .Where(t => t != null)
                        .All(t => _selectedProductIds.Contains(t.Id));
            }
            finally
            {
                _updatingSelection = false;
            }
        }

        /// <summary>
        /// Dispatches on the column `Name` set in `InitializeComponent`, not on the header text.
        /// Clicks are ignored while busy.
        /// </summary>
        private async void gridResults_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _busy)
            {
                return;
            }
            ProductRecord product = gridResults.Rows[e.RowIndex].Tag as ProductRecord;
            if (product == null)
            {
                return;
            }
            string column = gridResults.Columns[e.ColumnIndex].Name;
            if (column == "ViewSku")
            {
                OpenSku(product);
            }
            else if (column == "CopySku")
            {
                CopyText(product.Sku <= 0 ? null : product.Sku.ToString(), "SKU");
            }
            else if (column == "CopyOfferId")
            {
                CopyText(product.OfferId, "OfferId");
            }
            else if (column == "Archive")
            {
                await ConfirmAndArchiveAsync(product);
            }
        }

        /// <summary>
        /// Right-click selects the row under the pointer and opens the context menu there.
        /// `_contextProductId` is reset first so an ignored click cannot leave a stale id behind.
        /// </summary>
        private void gridResults_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            _contextProductId = 0;
            if (_busy || e.RowIndex < 0 || e.RowIndex >= gridResults.Rows.Count)
            {
                return;
            }
            DataGridViewRow row = gridResults.Rows[e.RowIndex];
            ProductRecord product = row.Tag as ProductRecord;
            if (product == null)
            {
                return;
            }
            Rectangle cellRect = gridResults.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            // `e.X` and `e.Y` are relative to the cell, so the cell's display rectangle is added
            // before converting to screen coordinates.
            Point screenPoint = gridResults.PointToScreen(new Point(cellRect.Left + e.X, cellRect.Top + e.Y));
            gridResults.ClearSelection();
            row.Selected = true;
            if (e.ColumnIndex >= 0 && e.ColumnIndex < row.Cells.Count)
            {
                gridResults.CurrentCell = row.Cells[e.ColumnIndex];
            }
            _contextProductId = product.Id;
            // Menu items are enabled per product: open and copy-SKU need a SKU above 0, and
            // copy-offer needs a non-blank `OfferId`.
            menuOpenOzon.Enabled = product.Sku > 0;
            menuCopyOfferId.Enabled = !string.IsNullOrWhiteSpace(product.OfferId);
            menuCopySku.Enabled = product.Sku > 0;
            menuArchive.Enabled = _actionService.ArchiveEnabled && !_loading && !product.IsArchived;
            resultContextMenu.Show(screenPoint);
        }

        private void menuOpenOzon_Click(object sender, EventArgs e)
        {
            ProductRecord product = GetContextProduct();
            if (product != null)
            {
                OpenSku(product);
            }
        }

        private void menuCopyOfferId_Click(object sender, EventArgs e)
        {
            ProductRecord product = GetContextProduct();
            if (product != null)
            {
                CopyText(product.OfferId, "货号");
            }
        }

        private void menuCopySku_Click(object sender, EventArgs e)
        {
            ProductRecord product = GetContextProduct();
            if (product != null)
            {
                CopyText(product.Sku <= 0 ? null : product.Sku.ToString(), "SKU");
            }
        }

        private async void menuArchive_Click(object sender, EventArgs e)
        {
            await ConfirmAndArchiveAsync(GetContextProduct());
        }

        /// <summary>
        /// Looks the id up in `_products` rather than using a row `Tag`, so it returns null for a
        /// product that a reload or an archive removed after the menu opened.
        /// </summary>
        private ProductRecord GetContextProduct()
        {
            ProductRecord product;
            if (_contextProductId <= 0 || !_products.TryGetValue(_contextProductId, out product))
            {
                return null;
            }
            return product;
        }

        /// <summary>
        /// Archives one product after confirmation. It does nothing when archiving is off, the
        /// product is null, or the form is busy, loading or closing.
        /// </summary>
        private async Task ConfirmAndArchiveAsync(ProductRecord product)
        {
            if (!_actionService.ArchiveEnabled || product == null || _busy || _loading || _closingForHost)
            {
                return;
            }
            if (product.IsArchived)
            {
                lblResultSummary.Text = "商品已归档，无需重复操作。";
                return;
            }
            await ConfirmArchiveSelectionAsync(
                new List<ProductRecord> { product },
                "确认归档商品 “" + product.Name + "” 吗？\r\n店铺：" + product.ShopName + "\r\nSKU：" + product.Sku);
        }

        /// <summary>
        /// Stays busy while the confirmation dialog is open, so no other action or reload can
        /// start. `_closingForHost` is checked after the dialog because the host may begin closing
        /// meanwhile.
        /// </summary>
        private async Task ConfirmArchiveSelectionAsync(List<ProductRecord> products, string message)
        {
            SetBusy(true, "等待归档确认...");
            try
            {
                if (_showMessage(message + "\r\n\r\n归档成功的商品将从检测结果列表移除。", "归档确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
                if (!_closingForHost)
                {
                    await ExecuteArchiveAsync(products);
                }
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        /// <summary>
        /// Calls `ArchiveAsync`, drops records now flagged archived, reloads, then reports. The
        /// `finally` block repeats the removal and requests a refresh, so one more reload happens
        /// once idle, even after a failure or cancel.
        /// </summary>
        private async Task ExecuteArchiveAsync(List<ProductRecord> products)
        {
            SetBusy(true, "正在归档...");
            try
            {
                IReadOnlyList<ProductActionResult> results = await _actionService.ArchiveAsync(products, _shops, _cts.Token);
                RemoveArchivedProducts();
                // `ReloadAsync` does not check `_busy`, so the reload runs here while the archive
                // phase is still busy.
                await ReloadAsync();
                ShowActionSummary("归档", results);
            }
            catch (OperationCanceledException)
            {
                lblResultSummary.Text = "归档操作已取消";
            }
            catch (Exception ex)
            {
                if (!_closingForHost)
                {
                    MessageBox.Show(this, "归档失败：" + ex.Message, "归档失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                RemoveArchivedProducts();
                RequestRefresh();
                SetBusy(false, null);
            }
        }

        /// <summary>
        /// Drops records with `IsArchived` set from `_products` and from the selection, and clears
        /// the context id if it pointed at one of them. The grid is redrawn only when something was
        /// removed.
        /// </summary>
        private void RemoveArchivedProducts()
        {
            if (_closed || IsDisposed || Disposing)
            {
                return;
            }
            // The ids are collected into a list first, because the dictionary cannot be modified
            // while its values are being enumerated.
            List<long> ids = _products.Values.Where(t => t.IsArchived).Select(t => t.Id).ToList();
            foreach (long id in ids)
            {
                _products.Remove(id);
                _selectedProductIds.Remove(id);
                if (_contextProductId == id)
                {
                    _contextProductId = 0;
                }
            }
            if (ids.Count == 0)
            {
                return;
            }
            RebuildFilteredProducts();
            RefreshCurrentPage();
        }

        /// <summary>
        /// Unlike archive, the summary is shown before the reload and no removal step runs. Records
        /// leave the list only if the reload no longer returns them.
        /// </summary>
        private async Task ExecuteDeleteAsync(List<ProductRecord> products)
        {
            SetBusy(true, "正在删除...");
            try
            {
                IReadOnlyList<ProductActionResult> results = await _actionService.DeleteAsync(products, _shops, _cts.Token);
                ShowActionSummary("删除", results);
                await ReloadAsync();
            }
            catch (OperationCanceledException)
            {
                lblResultSummary.Text = "删除操作已取消";
            }
            catch (Exception ex)
            {
                if (!_closingForHost)
                {
                    MessageBox.Show(this, "删除失败：" + ex.Message, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        /// <summary>
        /// Builds the result message. With 10 results and 7 successes it reads success 7, failed 3,
        /// followed by the three failures as `OfferId` and message. At most 8 failure lines are
        /// listed.
        /// </summary>
        private void ShowActionSummary(string action, IReadOnlyList<ProductActionResult> results)
        {
            if (_closingForHost || _closed)
            {
                return;
            }
            int success = results.Count(t => t.Success);
            int failed = results.Count - success;
            string firstFailures = string.Join("\r\n", results.Where(t => !t.Success).Take(8).Select(t => t.Product.OfferId + "：" + t.Message));
            string message = action + "完成：成功 " + success + "，失败 " + failed + "。";
            if (failed > 0)
            {
                message += "\r\n\r\n" + firstFailures;
            }
            _showMessage(message, action + "结果", MessageBoxButtons.OK, failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private List<ProductRecord> GetCheckedProducts()
        {
            // Commits any pending checkbox edit so the selection set is current.
            gridResults.EndEdit();
            // Skips ids whose product is missing or archived, and orders the rest by `ShopId` then
            // `Id`.
            return _selectedProductIds
                .Select(id => _products.ContainsKey(id) ? _products[id] : null)
                .Where(product => product != null && !product.IsArchived)
                .OrderBy(product => product.ShopId)
                .ThenBy(product => product.Id)
                .ToList();
        }

        /// <summary>
        /// Opens `ProductUrl` through the shell, despite the SKU wording. A blank URL shows an
        /// information box instead.
        /// </summary>
        private void OpenSku(ProductRecord product)
        {
            if (string.IsNullOrWhiteSpace(product.ProductUrl))
            {
                MessageBox.Show(this, "当前商品没有可用的SKU。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(product.ProductUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开SKU失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the trimmed value. Blank values and clipboard failures are reported in a message
        /// box, and success is shown in the summary label.
        /// </summary>
        private void CopyText(string value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                MessageBox.Show(this, "当前商品没有可复制的" + fieldName + "。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                Clipboard.SetText(value.Trim());
                lblResultSummary.Text = fieldName + "已复制：" + value.Trim();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制" + fieldName + "失败：" + ex.Message, "复制失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void InitializeFilters()
        {
            _updatingFilters = true;
            try
            {
                // The entry with a null status stands for all statuses.
                cmbStatusFilter.Items.AddRange(new object[]
                {
                    new StatusFilterItem(null, "全部状态"),
                    new StatusFilterItem(ProductCheckStatus.Blocked, "命中风险"),
                    new StatusFilterItem(ProductCheckStatus.NeedsConfirmation, "待确认"),
                    new StatusFilterItem(ProductCheckStatus.Unknown, "无法判断"),
                    new StatusFilterItem(ProductCheckStatus.Error, "检测失败")
                });
                cmbStatusFilter.SelectedIndex = 0;
                // The shop entry with `Id` 0 stands for all shops. `RefreshShopFilterOptions`
                // always rebuilds it at index 0.
                cmbShopFilter.Items.Add(new ShopFilterItem(0, "全部店铺"));
                cmbShopFilter.SelectedIndex = 0;
                cmbPageSize.Items.AddRange(new object[] { 20, 50, 100, 200 });
                // Selects the boxed 50 from the list by value equality.
                cmbPageSize.SelectedItem = _pageSize;
            }
            finally
            {
                _updatingFilters = false;
            }
        }

        /// <summary>
        /// Rebuilds the shop combo from the loaded products and keeps the previously chosen shop
        /// when it still exists. If the lists match, it returns early and leaves the combo
        /// untouched.
        /// </summary>
        private void RefreshShopFilterOptions()
        {
            if (IsDisposed) return;
            long selectedShopId = GetSelectedShopId();
            List<ShopFilterItem> shopItems = _products.Values
                .Where(t => t != null && t.ShopId > 0)
                .GroupBy(t => t.ShopId)
                .Select(t =>
                {
                    long id = t.Key;
                    // Uses the first non-blank `ShopName` in the group, otherwise a label built
                    // from the shop id.
                    string name = t.Select(p => p.ShopName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? ("店铺 " + t.Key);
                    return new ShopFilterItem(id, name);
                })
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(t => t.Id)
                .ToList();

            // Skips the all-shops entry at index 0 when comparing against the new list.
            List<ShopFilterItem> currentShopItems = cmbShopFilter.Items.Cast<object>().Skip(1).Cast<ShopFilterItem>().ToList();
            if (currentShopItems.Count == shopItems.Count &&
                currentShopItems.Zip(shopItems, (a, b) => a.Id == b.Id && a.Name == b.Name).All(t => t))
            {
                return;
            }

            _updatingFilters = true;
            cmbShopFilter.BeginUpdate();
            try
            {
                cmbShopFilter.Items.Clear();
                cmbShopFilter.Items.Add(new ShopFilterItem(0, "全部店铺"));
                foreach (ShopFilterItem item in shopItems)
                {
                    cmbShopFilter.Items.Add(item);
                }
                // Finds the prior shop id among the new items. If that shop is gone (for example,
                // shop 42 no longer has products), it falls back to index 0.
                int selectedIndex = cmbShopFilter.Items.Cast<object>()
                    .Select((item, index) => new { item = (ShopFilterItem)item, index })
                    .Where(t => t.item.Id == selectedShopId)
                    .Select(t => t.index)
                    .DefaultIfEmpty(0)
                    .First();
                cmbShopFilter.SelectedIndex = selectedIndex;
            }
            finally
            {
                cmbShopFilter.EndUpdate();
                _updatingFilters = false;
            }
        }

        /// <summary>
        /// Shared handler for the status and shop combos.
        /// </summary>
        private void FilterSelectionChanged(object sender, EventArgs e)
        {
            if (_updatingFilters) return;
            ApplyFilters();
        }

        private void btnApplyFilter_Click(object sender, EventArgs e)
        {
            _appliedKeyword = txtKeywordFilter.Text.Trim();
            ApplyFilters();
        }

        /// <summary>
        /// Clears every filter while handlers are suppressed, then runs a single `ApplyFilters`
        /// instead of one per change.
        /// </summary>
        private void btnResetFilter_Click(object sender, EventArgs e)
        {
            _updatingFilters = true;
            try
            {
                cmbStatusFilter.SelectedIndex = 0;
                cmbShopFilter.SelectedIndex = 0;
                txtKeywordFilter.Clear();
                _appliedKeyword = string.Empty;
            }
            finally
            {
                _updatingFilters = false;
            }
            ApplyFilters();
        }

        private void txtKeywordFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marking the key handled and suppressing it stops the Enter keystroke from reaching
            // the text box.
            e.Handled = true;
            e.SuppressKeyPress = true;
            _appliedKeyword = txtKeywordFilter.Text.Trim();
            ApplyFilters();
        }

        /// <summary>
        /// Always returns to page 1 and clears the selection, so selections never carry across
        /// filter changes.
        /// </summary>
        private void ApplyFilters()
        {
            if (IsDisposed) return;
            _currentPage = 1;
            _selectedProductIds.Clear();
            RebuildFilteredProducts();
            RefreshCurrentPage();
        }

        /// <summary>
        /// Status null means no status restriction. The shop id and the keyword are passed to
        /// `DetectionResultFilter.Matches` as they stand.
        /// </summary>
        private void RebuildFilteredProducts()
        {
            ProductCheckStatus? status = (cmbStatusFilter.SelectedItem as StatusFilterItem)?.Status;
            long shopId = GetSelectedShopId();
            // Sorted by `ShopId` ascending, then `LastCheckedAt` descending, with null times last,
            // then by `Id`.
            _filteredProducts = _products.Values
                .Where(t => DetectionResultFilter.Matches(t, status, shopId, _appliedKeyword))
                .OrderBy(t => t.ShopId)
                .ThenByDescending(t => t.LastCheckedAt)
                .ThenBy(t => t.Id)
                .ToList();
            // Keeps only selected ids that are still in the filtered list.
            HashSet<long> filteredIds = new HashSet<long>(_filteredProducts.Select(t => t.Id));
            _selectedProductIds.RemoveWhere(id => !filteredIds.Contains(id));
        }

        /// <summary>
        /// Clamps the page, rebuilds the grid rows for that page, then updates the select-all box,
        /// paging controls and summary.
        /// </summary>
        private void RefreshCurrentPage()
        {
            int totalPages = GetTotalPages();
            // With 120 products and a page size of 50 there are 3 pages, so page 5 becomes 3. Skip
            // 100 then yields 20 rows.
            _currentPage = _filteredProducts.Count == 0 ? 1 : Math.Min(Math.Max(1, _currentPage), totalPages);
            // Setting the checkbox cells while adding rows must not change the selection set.
            _updatingSelection = true;
            gridResults.SuspendLayout();
            try
            {
                gridResults.Rows.Clear();
                _rowMap.Clear();
                foreach (ProductRecord product in _filteredProducts.Skip((_currentPage - 1) * _pageSize).Take(_pageSize))
                {
                    AddOrUpdateVisibleRow(product);
                }
            }
            finally
            {
                gridResults.ResumeLayout();
                _updatingSelection = false;
            }
            UpdateSelectAllState();
            UpdatePagingControls();
            UpdateSummary();
        }

        /// <summary>
        /// Returns 0 for an empty list. Otherwise it rounds up, so 101 products at 50 per page give
        /// 3 pages.
        /// </summary>
        private int GetTotalPages()
        {
            if (_filteredProducts.Count == 0) return 0;
            return (int)Math.Ceiling(_filteredProducts.Count / (double)_pageSize);
        }

        /// <summary>
        /// Each paging button goes through `ChangePage`, which clamps the target page.
        /// </summary>
        private void btnFirstPage_Click(object sender, EventArgs e) { ChangePage(1); }
        private void btnPreviousPage_Click(object sender, EventArgs e) { ChangePage(_currentPage - 1); }
        private void btnNextPage_Click(object sender, EventArgs e) { ChangePage(_currentPage + 1); }
        private void btnLastPage_Click(object sender, EventArgs e) { ChangePage(GetTotalPages()); }
        private void btnGoPage_Click(object sender, EventArgs e) { ChangePage(Convert.ToInt32(nudPageNumber.Value)); }

        /// <summary>
        /// Changing the page size resets to page 1 but keeps the selection.
        /// </summary>
        private void cmbPageSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingFilters || cmbPageSize.SelectedItem == null) return;
            _pageSize = Convert.ToInt32(cmbPageSize.SelectedItem);
            _currentPage = 1;
            RefreshCurrentPage();
        }

        /// <summary>
        /// Clamps the requested page to the range 1 to total pages, or to 1 when there are no
        /// pages, then redraws.
        /// </summary>
        private void ChangePage(int page)
        {
            int totalPages = GetTotalPages();
            if (totalPages == 0)
            {
                _currentPage = 1;
            }
            else
            {
                _currentPage = Math.Min(Math.Max(1, page), totalPages);
            }
            RefreshCurrentPage();
        }

        /// <summary>
        /// Enables navigation by position and busy state, and syncs the jump box.
        /// </summary>
        private void UpdatePagingControls()
        {
            int totalPages = GetTotalPages();
            lblPageInfo.Text = totalPages == 0 ? "第 0 / 0 页，共 0 条" : "第 " + _currentPage + " / " + totalPages + " 页，共 " + _filteredProducts.Count + " 条";
            lblSelectedCount.Text = "已选择 " + _selectedProductIds.Count + " 条";
            bool hasPages = !_busy && totalPages > 0;
            btnFirstPage.Enabled = hasPages && _currentPage > 1;
            btnPreviousPage.Enabled = hasPages && _currentPage > 1;
            btnNextPage.Enabled = hasPages && _currentPage < totalPages;
            btnLastPage.Enabled = hasPages && _currentPage < totalPages;
            cmbPageSize.Enabled = !_busy;
            nudPageNumber.Enabled = hasPages;
            btnGoPage.Enabled = hasPages;
            btnExport.Enabled = !_busy && !_loading && _filteredProducts.Count > 0;
            // `Maximum` is set before `Value` so the new value is always within range. With no
            // pages both are 1.
            nudPageNumber.Maximum = Math.Max(1, totalPages);
            nudPageNumber.Value = totalPages == 0 ? 1 : _currentPage;
        }

        private long GetSelectedShopId()
        {
            ShopFilterItem item = cmbShopFilter.SelectedItem as ShopFilterItem;
            return item == null ? 0 : item.Id;
        }

        /// <summary>
        /// Toggles the busy state and recomputes enablement for every control from `busy`,
        /// `_loading` and `_closingForHost`. It is also called with an unchanged value just to
        /// refresh that enablement. A null or blank message leaves the summary label alone.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            // When a new busy phase starts after an earlier cancel, `_cts` is replaced so the new
            // operation is not cancelled immediately. This is skipped while closing.
            if (busy && !_busy && !_closingForHost && !_closed && _cts.IsCancellationRequested)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }
            if (busy && !_busy)
            {
                // A new idle signal is created only on the transition into busy. Asynchronous
                // continuations keep waiters from running inside `SetBusy`.
                _idleCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            _busy = busy;
            btnBatchArchive.Enabled = _actionService.ArchiveEnabled && !busy && !_loading && !_closingForHost;
            btnBatchDelete.Enabled = _actionService.DeleteEnabled && !busy && !_loading && !_closingForHost;
            btnExport.Enabled = !busy && !_loading && !_closingForHost;
            btnRefresh.Enabled = !busy && !_loading;
            btnRefresh.Text = _loading ? "加载中..." : "刷新";
            cmbStatusFilter.Enabled = !busy;
            cmbShopFilter.Enabled = !busy;
            txtKeywordFilter.Enabled = !busy;
            btnApplyFilter.Enabled = !busy;
            btnResetFilter.Enabled = !busy;
            gridResults.Enabled = !busy;
            UpdatePagingControls();
            if (!string.IsNullOrWhiteSpace(message))
            {
                lblResultSummary.Text = message;
            }
            if (!busy)
            {
                // Releases anything waiting in `WaitForPendingWorkAsync`.
                _idleCompletion?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Closes the form on behalf of a host. It marks the form closed, stops the timer, cancels
        /// both operations, waits for them to wind down, then closes if the form is not yet
        /// disposed.
        /// </summary>
        internal async Task RequestCloseAsync()
        {
            if (IsDisposed)
            {
                await WaitForPendingWorkAsync();
                return;
            }
            _closingForHost = true;
            _closed = true;
            _liveRefreshTimer.Stop();
            _cts.Cancel();
            _loadCts.Cancel();
            await WaitForPendingWorkAsync();
            if (!IsDisposed)
            {
                Close();
            }
        }

        /// <summary>
        /// Waits for the busy phase to end, then for the last load. The load catches its own
        /// exceptions, so awaiting it does not throw.
        /// </summary>
        internal async Task WaitForPendingWorkAsync()
        {
            if (_idleCompletion != null)
            {
                await _idleCompletion.Task;
            }
            await _loadTask;
        }

        /// <summary>
        /// The blocked count covers the whole filtered list, not just the visible page. The label
        /// distinguishes no data, no filter match, and the normal page summary.
        /// </summary>
        private void UpdateSummary()
        {
            lblSelectedCount.Text = "已选择 " + _selectedProductIds.Count + " 条";
            int blockedCount = _filteredProducts.Count(t => t.CheckStatus == ProductCheckStatus.Blocked);
            if (_products.Count == 0)
            {
                lblResultSummary.Text = "暂无检测结果";
            }
            else if (_filteredProducts.Count == 0)
            {
                lblResultSummary.Text = "当前筛选无结果，请调整条件或点击重置（总数 " + _products.Count + "）";
            }
            else
            {
                lblResultSummary.Text = "当前第 " + _currentPage + " 页，本页 " + gridResults.Rows.Count + " 条；筛选共 " + _filteredProducts.Count + " / 总风险 " + _products.Count + " 条，其中命中风险 " + blockedCount + " 条，已选择 " + _selectedProductIds.Count + " 条";
            }
        }

        /// <summary>
        /// While busy, the close is refused and the running action is cancelled, so the user has to
        /// close again. Otherwise the timer stops and the load is cancelled.
        /// </summary>
        private void DetectionResultForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_busy)
            {
                e.Cancel = true;
                _cts.Cancel();
                lblResultSummary.Text = "正在取消当前操作，请稍候再关闭窗口...";
            }
            else
            {
                _liveRefreshTimer.Stop();
                _closed = true;
                _loadCts.Cancel();
            }
        }

        /// <summary>
        /// `components` holds the refresh timer and the context menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Builds the layout. Each grid column's `Name` here, such as "Selected", "ProductName" or
        /// "Archive", is the key the code uses to read cells and dispatch clicks.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.topPanel = new System.Windows.Forms.Panel();
            this.chkSelectAll = new System.Windows.Forms.CheckBox();
            this.btnBatchArchive = new System.Windows.Forms.Button();
            this.btnBatchDelete = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.btnExport = new System.Windows.Forms.Button();
            this.lblResultSummary = new System.Windows.Forms.Label();
            this.filterPanel = new System.Windows.Forms.Panel();
            this.lblStatusFilter = new System.Windows.Forms.Label();
            this.cmbStatusFilter = new System.Windows.Forms.ComboBox();
            this.lblShopFilter = new System.Windows.Forms.Label();
            this.cmbShopFilter = new System.Windows.Forms.ComboBox();
            this.lblKeywordFilter = new System.Windows.Forms.Label();
            this.txtKeywordFilter = new System.Windows.Forms.TextBox();
            this.btnApplyFilter = new System.Windows.Forms.Button();
            this.btnResetFilter = new System.Windows.Forms.Button();
            this.pagingPanel = new System.Windows.Forms.Panel();
            this.lblPageInfo = new System.Windows.Forms.Label();
            this.btnFirstPage = new System.Windows.Forms.Button();
            this.btnPreviousPage = new System.Windows.Forms.Button();
            this.btnNextPage = new System.Windows.Forms.Button();
            this.btnLastPage = new System.Windows.Forms.Button();
            this.lblPageSize = new System.Windows.Forms.Label();
            this.cmbPageSize = new System.Windows.Forms.ComboBox();
            this.lblJumpPage = new System.Windows.Forms.Label();
            this.nudPageNumber = new System.Windows.Forms.NumericUpDown();
            this.btnGoPage = new System.Windows.Forms.Button();
            this.lblSelectedCount = new System.Windows.Forms.Label();
            this.gridResults = new System.Windows.Forms.DataGridView();
            this.colSelected = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colShop = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colOfferId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colSku = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colCheckStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colRiskType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colMatchedSource = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colMatchedValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colReason = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colOzonStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colCheckTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colCopySku = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colCopyOfferId = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colViewSku = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colArchive = new System.Windows.Forms.DataGridViewButtonColumn();
            this.resultContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuOpenOzon = new System.Windows.Forms.ToolStripMenuItem();
            this.menuOpenSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.menuCopyOfferId = new System.Windows.Forms.ToolStripMenuItem();
            this.menuCopySku = new System.Windows.Forms.ToolStripMenuItem();
            this.menuArchiveSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.menuArchive = new System.Windows.Forms.ToolStripMenuItem();
            this.topPanel.SuspendLayout();
            this.filterPanel.SuspendLayout();
            this.pagingPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudPageNumber)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridResults)).BeginInit();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.Controls.Add(this.chkSelectAll);
            this.topPanel.Controls.Add(this.btnBatchArchive);
            this.topPanel.Controls.Add(this.btnBatchDelete);
            this.topPanel.Controls.Add(this.btnRefresh);
            this.topPanel.Controls.Add(this.btnExport);
            this.topPanel.Controls.Add(this.lblResultSummary);
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Size = new System.Drawing.Size(1278, 56);
            this.topPanel.Height = 54;
            // 
            // chkSelectAll
            // 
            this.chkSelectAll.AutoSize = true;
            this.chkSelectAll.Location = new System.Drawing.Point(14, 18);
            this.chkSelectAll.Text = "全选本页";
            this.chkSelectAll.CheckedChanged += new System.EventHandler(this.chkSelectAll_CheckedChanged);
            // 
            // btnBatchArchive
            // 
            this.btnBatchArchive.Location = new System.Drawing.Point(110, 10);
            this.btnBatchArchive.Size = new System.Drawing.Size(110, 34);
            this.btnBatchArchive.Text = "批量归档";
            this.btnBatchArchive.UseVisualStyleBackColor = true;
            this.btnBatchArchive.Click += new System.EventHandler(this.btnBatchArchive_Click);
            // 
            // btnBatchDelete
            // 
            this.btnBatchDelete.Location = new System.Drawing.Point(228, 10);
            this.btnBatchDelete.Size = new System.Drawing.Size(126, 34);
            this.btnBatchDelete.Text = "尝试永久删除";
            this.btnBatchDelete.UseVisualStyleBackColor = true;
            this.btnBatchDelete.Click += new System.EventHandler(this.btnBatchDelete_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(362, 10);
            this.btnRefresh.Size = new System.Drawing.Size(90, 34);
            this.btnRefresh.Text = "刷新";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // btnExport
            // 
            this.btnExport.Location = new System.Drawing.Point(460, 10);
            this.btnExport.Size = new System.Drawing.Size(126, 34);
            this.btnExport.Text = "导出筛选结果";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // lblResultSummary
            // 
            this.lblResultSummary.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lblResultSummary.Location = new System.Drawing.Point(600, 17);
            this.lblResultSummary.Size = new System.Drawing.Size(664, 24);
            this.lblResultSummary.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // filterPanel
            // 
            this.filterPanel.BackColor = System.Drawing.SystemColors.ControlLight;
            this.filterPanel.Controls.Add(this.lblStatusFilter);
            this.filterPanel.Controls.Add(this.cmbStatusFilter);
            this.filterPanel.Controls.Add(this.lblShopFilter);
            this.filterPanel.Controls.Add(this.cmbShopFilter);
            this.filterPanel.Controls.Add(this.lblKeywordFilter);
            this.filterPanel.Controls.Add(this.txtKeywordFilter);
            this.filterPanel.Controls.Add(this.btnApplyFilter);
            this.filterPanel.Controls.Add(this.btnResetFilter);
            this.filterPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.filterPanel.Height = 48;
            this.filterPanel.Padding = new System.Windows.Forms.Padding(12, 7, 12, 7);
            // 
            // lblStatusFilter
            // 
            this.lblStatusFilter.AutoSize = true;
            this.lblStatusFilter.Location = new System.Drawing.Point(14, 16);
            this.lblStatusFilter.Text = "检测状态";
            // 
            // cmbStatusFilter
            // 
            this.cmbStatusFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbStatusFilter.Location = new System.Drawing.Point(78, 12);
            this.cmbStatusFilter.Size = new System.Drawing.Size(132, 25);
            this.cmbStatusFilter.SelectedIndexChanged += new System.EventHandler(this.FilterSelectionChanged);
            // 
            // lblShopFilter
            // 
            this.lblShopFilter.AutoSize = true;
            this.lblShopFilter.Location = new System.Drawing.Point(228, 16);
            this.lblShopFilter.Text = "店铺名称";
            // 
            // cmbShopFilter
            // 
            this.cmbShopFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbShopFilter.Location = new System.Drawing.Point(292, 12);
            this.cmbShopFilter.Size = new System.Drawing.Size(184, 25);
            this.cmbShopFilter.SelectedIndexChanged += new System.EventHandler(this.FilterSelectionChanged);
            // 
            // lblKeywordFilter
            // 
            this.lblKeywordFilter.AutoSize = true;
            this.lblKeywordFilter.Location = new System.Drawing.Point(494, 16);
            this.lblKeywordFilter.Text = "关键词";
            // 
            // txtKeywordFilter
            // 
            this.txtKeywordFilter.Location = new System.Drawing.Point(542, 12);
            this.txtKeywordFilter.Size = new System.Drawing.Size(238, 23);
            this.txtKeywordFilter.MaxLength = 200;
            this.txtKeywordFilter.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtKeywordFilter_KeyDown);
            // 
            // btnApplyFilter
            // 
            this.btnApplyFilter.Location = new System.Drawing.Point(794, 9);
            this.btnApplyFilter.Size = new System.Drawing.Size(82, 30);
            this.btnApplyFilter.Text = "查询";
            this.btnApplyFilter.UseVisualStyleBackColor = true;
            this.btnApplyFilter.Click += new System.EventHandler(this.btnApplyFilter_Click);
            // 
            // btnResetFilter
            // 
            this.btnResetFilter.Location = new System.Drawing.Point(884, 9);
            this.btnResetFilter.Size = new System.Drawing.Size(82, 30);
            this.btnResetFilter.Text = "重置";
            this.btnResetFilter.UseVisualStyleBackColor = true;
            this.btnResetFilter.Click += new System.EventHandler(this.btnResetFilter_Click);
            // 
            // pagingPanel
            // 
            this.pagingPanel.BackColor = System.Drawing.SystemColors.ControlLight;
            this.pagingPanel.Controls.Add(this.lblPageInfo);
            this.pagingPanel.Controls.Add(this.btnFirstPage);
            this.pagingPanel.Controls.Add(this.btnPreviousPage);
            this.pagingPanel.Controls.Add(this.btnNextPage);
            this.pagingPanel.Controls.Add(this.btnLastPage);
            this.pagingPanel.Controls.Add(this.lblPageSize);
            this.pagingPanel.Controls.Add(this.cmbPageSize);
            this.pagingPanel.Controls.Add(this.lblJumpPage);
            this.pagingPanel.Controls.Add(this.nudPageNumber);
            this.pagingPanel.Controls.Add(this.btnGoPage);
            this.pagingPanel.Controls.Add(this.lblSelectedCount);
            this.pagingPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pagingPanel.Height = 48;
            this.pagingPanel.Size = new System.Drawing.Size(1278, 48);
            // 
            // lblPageInfo
            // 
            this.lblPageInfo.Location = new System.Drawing.Point(14, 15);
            this.lblPageInfo.Size = new System.Drawing.Size(185, 23);
            this.lblPageInfo.Text = "第 0 / 0 页，共 0 条";
            // 
            // btnFirstPage
            // 
            this.btnFirstPage.Location = new System.Drawing.Point(205, 9);
            this.btnFirstPage.Size = new System.Drawing.Size(58, 30);
            this.btnFirstPage.Text = "首页";
            this.btnFirstPage.UseVisualStyleBackColor = true;
            this.btnFirstPage.Click += new System.EventHandler(this.btnFirstPage_Click);
            // 
            // btnPreviousPage
            // 
            this.btnPreviousPage.Location = new System.Drawing.Point(269, 9);
            this.btnPreviousPage.Size = new System.Drawing.Size(58, 30);
            this.btnPreviousPage.Text = "上一页";
            this.btnPreviousPage.UseVisualStyleBackColor = true;
            this.btnPreviousPage.Click += new System.EventHandler(this.btnPreviousPage_Click);
            // 
            // btnNextPage
            // 
            this.btnNextPage.Location = new System.Drawing.Point(333, 9);
            this.btnNextPage.Size = new System.Drawing.Size(58, 30);
            this.btnNextPage.Text = "下一页";
            this.btnNextPage.UseVisualStyleBackColor = true;
            this.btnNextPage.Click += new System.EventHandler(this.btnNextPage_Click);
            // 
            // btnLastPage
            // 
            this.btnLastPage.Location = new System.Drawing.Point(397, 9);
            this.btnLastPage.Size = new System.Drawing.Size(58, 30);
            this.btnLastPage.Text = "末页";
            this.btnLastPage.UseVisualStyleBackColor = true;
            this.btnLastPage.Click += new System.EventHandler(this.btnLastPage_Click);
            // 
            // lblPageSize
            // 
            this.lblPageSize.AutoSize = true;
            this.lblPageSize.Location = new System.Drawing.Point(475, 16);
            this.lblPageSize.Text = "每页";
            // 
            // cmbPageSize
            // 
            this.cmbPageSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPageSize.Location = new System.Drawing.Point(511, 12);
            this.cmbPageSize.Size = new System.Drawing.Size(70, 25);
            this.cmbPageSize.SelectedIndexChanged += new System.EventHandler(this.cmbPageSize_SelectedIndexChanged);
            // 
            // lblJumpPage
            // 
            this.lblJumpPage.AutoSize = true;
            this.lblJumpPage.Location = new System.Drawing.Point(600, 16);
            this.lblJumpPage.Text = "跳到";
            // 
            // nudPageNumber
            // 
            this.nudPageNumber.Location = new System.Drawing.Point(637, 12);
            this.nudPageNumber.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudPageNumber.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudPageNumber.Size = new System.Drawing.Size(60, 23);
            // 
            // btnGoPage
            // 
            this.btnGoPage.Location = new System.Drawing.Point(703, 9);
            this.btnGoPage.Size = new System.Drawing.Size(54, 30);
            this.btnGoPage.Text = "跳转";
            this.btnGoPage.UseVisualStyleBackColor = true;
            this.btnGoPage.Click += new System.EventHandler(this.btnGoPage_Click);
            // 
            // lblSelectedCount
            // 
            this.lblSelectedCount.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSelectedCount.Location = new System.Drawing.Point(778, 15);
            this.lblSelectedCount.Size = new System.Drawing.Size(486, 23);
            this.lblSelectedCount.Text = "已选择 0 条";
            this.lblSelectedCount.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // gridResults
            // 
            this.gridResults.AllowUserToAddRows = false;
            this.gridResults.AllowUserToDeleteRows = false;
            this.gridResults.AllowUserToResizeRows = false;
            this.gridResults.BackgroundColor = System.Drawing.SystemColors.Window;
            this.gridResults.ColumnHeadersHeight = 34;
            this.gridResults.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colSelected,
            this.colShop,
            this.colName,
            this.colOfferId,
            this.colSku,
            this.colCheckStatus,
            this.colRiskType,
            this.colMatchedSource,
            this.colMatchedValue,
            this.colReason,
            this.colOzonStatus,
            this.colCheckTime,
            this.colCopySku,
            this.colCopyOfferId,
            this.colViewSku,
            this.colArchive});
            this.gridResults.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridResults.Location = new System.Drawing.Point(0, 102);
            this.gridResults.MultiSelect = false;
            this.gridResults.RowHeadersVisible = false;
            this.gridResults.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridResults.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridResults_CellContentClick);
            this.gridResults.CellMouseDown += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.gridResults_CellMouseDown);
            this.gridResults.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridResults_CellValueChanged);
            this.gridResults.CurrentCellDirtyStateChanged += new System.EventHandler(this.gridResults_CurrentCellDirtyStateChanged);
            // 
            // colSelected
            // 
            this.colSelected.HeaderText = "选择";
            this.colSelected.Name = "Selected";
            this.colSelected.Width = 48;
            // 
            // colShop
            // 
            this.colShop.HeaderText = "店铺";
            this.colShop.Name = "Shop";
            this.colShop.ReadOnly = true;
            this.colShop.Width = 130;
            // 
            // colName
            // 
            this.colName.HeaderText = "商品名称";
            this.colName.Name = "ProductName";
            this.colName.ReadOnly = true;
            this.colName.Width = 230;
            // 
            // colOfferId
            // 
            this.colOfferId.HeaderText = "OfferId";
            this.colOfferId.Name = "OfferId";
            this.colOfferId.ReadOnly = true;
            this.colOfferId.Width = 115;
            // 
            // colSku
            // 
            this.colSku.HeaderText = "SKU";
            this.colSku.Name = "Sku";
            this.colSku.ReadOnly = true;
            this.colSku.Width = 105;
            // 
            // colCheckStatus
            // 
            this.colCheckStatus.HeaderText = "检测状态";
            this.colCheckStatus.Name = "CheckStatus";
            this.colCheckStatus.ReadOnly = true;
            this.colCheckStatus.Width = 85;
            // 
            // colRiskType
            // 
            this.colRiskType.HeaderText = "风险类型";
            this.colRiskType.Name = "RiskType";
            this.colRiskType.ReadOnly = true;
            this.colRiskType.Width = 120;
            // 
            // colMatchedSource
            // 
            this.colMatchedSource.HeaderText = "命中位置";
            this.colMatchedSource.Name = "MatchedSource";
            this.colMatchedSource.ReadOnly = true;
            this.colMatchedSource.Width = 85;
            // 
            // colMatchedValue
            // 
            this.colMatchedValue.HeaderText = "命中内容";
            this.colMatchedValue.Name = "MatchedValue";
            this.colMatchedValue.ReadOnly = true;
            this.colMatchedValue.Width = 130;
            // 
            // colReason
            // 
            this.colReason.HeaderText = "检测原因";
            this.colReason.Name = "Reason";
            this.colReason.ReadOnly = true;
            this.colReason.Width = 300;
            // 
            // colOzonStatus
            // 
            this.colOzonStatus.HeaderText = "Ozon状态";
            this.colOzonStatus.Name = "OzonStatus";
            this.colOzonStatus.ReadOnly = true;
            this.colOzonStatus.Width = 125;
            // 
            // colCheckTime
            // 
            this.colCheckTime.HeaderText = "检测时间";
            this.colCheckTime.Name = "CheckTime";
            this.colCheckTime.ReadOnly = true;
            this.colCheckTime.Width = 145;
            // 
            // colCopySku
            // 
            this.colCopySku.HeaderText = "复制";
            this.colCopySku.Name = "CopySku";
            this.colCopySku.Text = "复制SKU";
            this.colCopySku.UseColumnTextForButtonValue = true;
            this.colCopySku.Width = 78;
            // 
            // colCopyOfferId
            // 
            this.colCopyOfferId.HeaderText = "复制";
            this.colCopyOfferId.Name = "CopyOfferId";
            this.colCopyOfferId.Text = "复制OfferId";
            this.colCopyOfferId.UseColumnTextForButtonValue = true;
            this.colCopyOfferId.Width = 96;
            // 
            // colViewSku
            // 
            this.colViewSku.HeaderText = "查看";
            this.colViewSku.Name = "ViewSku";
            this.colViewSku.Text = "查看SKU";
            this.colViewSku.UseColumnTextForButtonValue = true;
            this.colViewSku.Width = 80;
            // 
            // colArchive
            // 
            this.colArchive.HeaderText = "操作";
            this.colArchive.Name = "Archive";
            this.colArchive.Text = "归档";
            this.colArchive.UseColumnTextForButtonValue = true;
            this.colArchive.Width = 70;
            // 
            // resultContextMenu
            // 
            this.resultContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuOpenOzon,
            this.menuOpenSeparator,
            this.menuCopyOfferId,
            this.menuCopySku,
            this.menuArchiveSeparator,
            this.menuArchive});
            this.resultContextMenu.ShowImageMargin = false;
            // 
            // menuOpenOzon
            // 
            this.menuOpenOzon.Text = "访问Ozon";
            this.menuOpenOzon.Click += new System.EventHandler(this.menuOpenOzon_Click);
            // 
            // menuCopyOfferId
            // 
            this.menuCopyOfferId.Text = "复制货号";
            this.menuCopyOfferId.Click += new System.EventHandler(this.menuCopyOfferId_Click);
            // 
            // menuCopySku
            // 
            this.menuCopySku.Text = "复制SKU";
            this.menuCopySku.Click += new System.EventHandler(this.menuCopySku_Click);
            // 
            // menuArchive
            // 
            this.menuArchive.Text = "归档";
            this.menuArchive.Click += new System.EventHandler(this.menuArchive_Click);
            // 
            // DetectionResultForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1278, 680);
            this.Controls.Add(this.gridResults);
            this.Controls.Add(this.pagingPanel);
            this.Controls.Add(this.filterPanel);
            this.Controls.Add(this.topPanel);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            this.MinimumSize = new System.Drawing.Size(1000, 560);
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "违禁品检测结果";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DetectionResultForm_FormClosing);
            this.topPanel.ResumeLayout(false);
            this.topPanel.PerformLayout();
            this.filterPanel.ResumeLayout(false);
            this.filterPanel.PerformLayout();
            this.pagingPanel.ResumeLayout(false);
            this.pagingPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudPageNumber)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridResults)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Status combo entry. `ToString` supplies the text the combo displays, and a null `Status`
        /// means all statuses.
        /// </summary>
        private sealed class StatusFilterItem
        {
            public StatusFilterItem(ProductCheckStatus? status, string name)
            {
                Status = status;
                Name = name;
            }

            public ProductCheckStatus? Status { get; }
            public string Name { get; }
            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Shop combo entry. `Id` 0 marks the all-shops item, and `ToString` supplies the displayed
        /// name.
        /// </summary>
        private sealed class ShopFilterItem
        {
            public ShopFilterItem(long id, string name)
            {
                Id = id;
                Name = name;
            }

            public long Id { get; }
            public string Name { get; }
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
