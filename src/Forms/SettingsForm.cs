/*
 * Edits the three check settings in a modal dialog. The constructor loads a clamped copy of the
 * current settings into the controls. Save reads the controls back, clamps them again and writes
 * them through the settings store, and only after that sets SavedSettings and closes with OK. A
 * failed write shows an error and leaves the dialog open with SavedSettings unset. Cancel closes
 * through the button's DialogResult and never touches the store.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Infrastructure;

namespace JALNENIA.Prohibited.Check.Forms
{
    /// <summary>
    /// 检测设置对话框：保存成功后 SavedSettings 为新设置，并以 DialogResult.OK 关闭。
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly CheckSettingsStore _store;
        private Label lblRequestInterval;
        private NumericUpDown nudRequestInterval;
        private Label lblShopInterval;
        private NumericUpDown nudShopInterval;
        private CheckBox chkCheckDescription;
        private Label lblHint;
        private Button btnSave;
        private Button btnCancel;

        public SettingsForm(CheckSettings current, CheckSettingsStore store)
        {
            InitializeComponent();
            _store = store;
            // The values are clamped before they are assigned because setting a NumericUpDown
            // Value outside Minimum..Maximum throws. The control ranges match the clamp limits, so
            // a stored 1000-second shop interval loads as 600.
            CheckSettings settings = (current ?? new CheckSettings()).CopyValidated();
            nudRequestInterval.Value = settings.RequestIntervalSeconds;
            nudShopInterval.Value = settings.ShopIntervalSeconds;
            chkCheckDescription.Checked = settings.CheckDescription;
        }

        public CheckSettings SavedSettings { get; private set; }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Validate commits a value typed into a NumericUpDown but not yet confirmed.
            ValidateChildren();
            CheckSettings settings = new CheckSettings
            {
                RequestIntervalSeconds = (int)nudRequestInterval.Value,
                ShopIntervalSeconds = (int)nudShopInterval.Value,
                CheckDescription = chkCheckDescription.Checked
            }.CopyValidated();
            try
            {
                _store.Save(settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存设置失败：" + ex.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            SavedSettings = settings;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            lblRequestInterval = new Label(); nudRequestInterval = new NumericUpDown();
            lblShopInterval = new Label(); nudShopInterval = new NumericUpDown();
            chkCheckDescription = new CheckBox(); lblHint = new Label();
            btnSave = new Button(); btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)nudRequestInterval).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudShopInterval).BeginInit();
            SuspendLayout();
            lblRequestInterval.AutoSize = true; lblRequestInterval.Location = new Point(20, 24);
            lblRequestInterval.Text = "接口间隔（秒）：";
            nudRequestInterval.Location = new Point(170, 20); nudRequestInterval.Size = new Size(100, 25);
            nudRequestInterval.Minimum = 0; nudRequestInterval.Maximum = CheckSettings.MaxRequestIntervalSeconds;
            lblShopInterval.AutoSize = true; lblShopInterval.Location = new Point(20, 62);
            lblShopInterval.Text = "店铺间隔（秒）：";
            nudShopInterval.Location = new Point(170, 58); nudShopInterval.Size = new Size(100, 25);
            nudShopInterval.Minimum = 0; nudShopInterval.Maximum = CheckSettings.MaxShopIntervalSeconds;
            chkCheckDescription.AutoSize = true; chkCheckDescription.Location = new Point(22, 98);
            chkCheckDescription.Text = "检测商品描述（需要从Ozon获取描述）";
            lblHint.Location = new Point(20, 130); lblHint.Size = new Size(380, 40);
            lblHint.ForeColor = SystemColors.GrayText;
            lblHint.Text = "接口间隔 0-" + CheckSettings.MaxRequestIntervalSeconds + " 秒，店铺间隔 0-" + CheckSettings.MaxShopIntervalSeconds + " 秒；新设置从下一次任务开始生效。";
            btnSave.Location = new Point(190, 180); btnSave.Size = new Size(100, 34);
            btnSave.Text = "保存"; btnSave.UseVisualStyleBackColor = true; btnSave.Click += btnSave_Click;
            btnCancel.DialogResult = DialogResult.Cancel; btnCancel.Location = new Point(300, 180);
            btnCancel.Size = new Size(100, 34); btnCancel.Text = "取消"; btnCancel.UseVisualStyleBackColor = true;
            AcceptButton = btnSave; CancelButton = btnCancel;
            AutoScaleDimensions = new SizeF(7F, 17F); AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(420, 232);
            Controls.Add(lblRequestInterval); Controls.Add(nudRequestInterval);
            Controls.Add(lblShopInterval); Controls.Add(nudShopInterval);
            Controls.Add(chkCheckDescription); Controls.Add(lblHint);
            Controls.Add(btnSave); Controls.Add(btnCancel);
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowIcon = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            Text = "检测设置";
            ((System.ComponentModel.ISupportInitialize)nudRequestInterval).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudShopInterval).EndInit();
            ResumeLayout(false); PerformLayout();
        }
    }
}
