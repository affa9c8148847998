/*
 * Holds the three adjustable check settings and persists them as indented JSON, by default under
 * the user's local application data folder. Everything the store loads or saves passes through
 * CopyValidated, so intervals stay within 0 to their limits. Load does not throw on a missing or
 * unreadable file. It returns defaults and, for unreadable content, fills LoadWarning.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// 检测设置。服务只使用 CopyValidated 返回的副本。
    /// </summary>
    public sealed class CheckSettings
    {
        /// <summary>
        /// These limits also set the Maximum of the settings dialog's inputs and the range in its
        /// hint text.
        /// </summary>
        public const int MaxRequestIntervalSeconds = 60;
        public const int MaxShopIntervalSeconds = 600;

        public int RequestIntervalSeconds { get; set; } = 1;
        public int ShopIntervalSeconds { get; set; } = 3;
        public bool CheckDescription { get; set; } = true;

        /// <summary>
        /// 间隔被限制在 0 到上限之间，例如 -5 变为 0，1000 秒的店铺间隔变为 600。
        /// </summary>
        public CheckSettings CopyValidated()
        {
            return new CheckSettings
            {
                RequestIntervalSeconds = Math.Min(MaxRequestIntervalSeconds, Math.Max(0, RequestIntervalSeconds)),
                ShopIntervalSeconds = Math.Min(MaxShopIntervalSeconds, Math.Max(0, ShopIntervalSeconds)),
                CheckDescription = CheckDescription
            };
        }

        public string GetScopeText() => CheckDescription ? "商品标题和描述" : "仅商品标题";
    }

    /// <summary>
    /// 以 JSON 文件保存检测设置。
    /// </summary>
    public sealed class CheckSettingsStore
    {
        private readonly string _path;

        public CheckSettingsStore(string path)
        {
            _path = Path.GetFullPath(path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JALNENIA.Prohibited.Check", "Settings", "options.json"));
        }

        /// <summary>
        /// 最近一次 Load 无法读取设置文件时的提示；读取正常时为 null。
        /// </summary>
        public string LoadWarning { get; private set; }

        public CheckSettings Load()
        {
            LoadWarning = null;
            // A missing file is the first-run case, so it gets defaults without a warning.
            if (!File.Exists(_path)) return new CheckSettings();
            try
            {
                var settings = JsonConvert.DeserializeObject<CheckSettings>(File.ReadAllText(_path, Encoding.UTF8));
                // An empty file or the JSON literal null deserializes to null, and that is handled
                // like corrupt content.
                if (settings == null) throw new InvalidDataException("文件内容为空。");
                return settings.CopyValidated();
            }
            catch (Exception ex)
            {
                LoadWarning = "设置文件无法读取，已使用默认设置：" + ex.Message;
                return new CheckSettings();
            }
        }

        public void Save(CheckSettings settings)
        {
            // WriteAllText does not create missing folders, so the folder is created first. This
            // call does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject((settings ?? new CheckSettings()).CopyValidated(), Formatting.Indented), new UTF8Encoding(false));
        }
    }
}
