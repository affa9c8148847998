/*
 * Lays out per-brand, per-account storage on disk. ModuleStorage records the last bound account id
 * in a text file and opens an AccountWorkspace for an id. The workspace holds an exclusive lock
 * file for its lifetime and creates the database, secret and settings stores inside that account's
 * directory.
 */
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Infrastructure;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace JALNENIA.Prohibited.Check
{
    internal sealed class ModuleStorage
    {
        private readonly string _brandDirectory;
        internal ModuleStorage(ModuleOptions options) { _brandDirectory = Path.Combine(options.StorageRoot, options.BrandId); }
        internal long? LoadLastAccount()
        {
            string path = Path.Combine(_brandDirectory, "last-account.txt");
            if (!File.Exists(path)) return null;
            // NumberStyles.None rejects signs, spaces and separators, so content such as "+42" or
            // "42" with a trailing newline throws instead of reading as no account.
            if (!long.TryParse(File.ReadAllText(path, Encoding.UTF8), NumberStyles.None, CultureInfo.InvariantCulture, out long adminId) || adminId <= 0)
                throw new InvalidDataException("最近绑定账号记录无效，请重新绑定店铺。");
            return adminId;
        }
        internal AccountWorkspace OpenAccount(long adminId)
        {
            if (adminId <= 0) throw new ArgumentOutOfRangeException(nameof(adminId), "后台未返回有效账号编号。");
            return new AccountWorkspace(adminId, Path.Combine(_brandDirectory, adminId.ToString(CultureInfo.InvariantCulture)));
        }
        internal void RememberAccount(long adminId)
        {
            if (adminId <= 0) throw new ArgumentOutOfRangeException(nameof(adminId));
            Directory.CreateDirectory(_brandDirectory);
            string path = Path.Combine(_brandDirectory, "last-account.txt");
            // The id is written to a uniquely named temporary file and then swapped in, so the
            // record file is replaced whole rather than rewritten in place.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, adminId.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else
                {
                    // If another process creates the file between the existence check and the
                    // move, Move throws and Replace is used instead; the finally block removes any
                    // temporary file left behind.
                    try { File.Move(temporaryPath, path); }
                    catch (IOException) when (File.Exists(path)) { File.Replace(temporaryPath, path, null); }
                }
            }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }
    }

    internal sealed class AccountWorkspace : IDisposable
    {
        private readonly FileStream _lease;
        internal long AdminId { get; }
        internal SqliteDatabase Database { get; }
        internal SecretStore Secrets { get; }
        internal CheckSettingsStore Settings { get; }

        internal AccountWorkspace(long adminId, string directory)
        {
            Directory.CreateDirectory(directory);
            // FileShare.None makes this open fail while another workspace for the same account
            // holds the file; the open stream serves as the lease until Dispose.
            try { _lease = new FileStream(Path.Combine(directory, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) { throw new IOException("该品牌账号的检测数据正在被另一个窗口使用，请先关闭那个检测窗口。", ex); }
            // If any store fails to construct, the lease is released before rethrowing, so a later
            // attempt can still open the account.
            try
            {
                AdminId = adminId;
                Database = new SqliteDatabase(Path.Combine(directory, "Data", "prohibited-check.db"));
                Secrets = new SecretStore(Path.Combine(directory, "Settings", "secret.dat"));
                Settings = new CheckSettingsStore(Path.Combine(directory, "Settings", "options.json"));
            }
            catch { _lease.Dispose(); throw; }
        }

        public void Dispose() { _lease.Dispose(); }
    }
}
