/*
 * Keeps one secret string in a file encrypted with Windows DPAPI in current-user scope plus a
 * fixed extra entropy, so reading it back is tied to the same Windows user account. Load, Save and
 * Clear act directly on the file with no caching. GetMachineId does not use the file; it derives a
 * stable hex identifier from the machine, domain and user names.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// 后台密钥以当前用户的 DPAPI（ProtectedData）加密保存在本机文件中。
    /// </summary>
    public sealed class SecretStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JALNENIA.Prohibited.Check.Secret");
        private readonly string _path;

        public SecretStore(string path = null)
        {
            _path = Path.GetFullPath(path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JALNENIA.Prohibited.Check", "Settings", "secret.dat"));
        }

        /// <summary>
        /// 没有保存过密钥时返回 null。
        /// </summary>
        public string Load()
        {
            if (!File.Exists(_path)) return null;
            // Unprotect throws a CryptographicException when the file was written under another
            // user or was altered. That exception is not caught here and reaches the caller.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }

        public void Save(string secret)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path, data);
        }

        public void Clear()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }

        /// <summary>
        /// 本机本用户固定不变的标识：机器名和用户名的 SHA-256 摘要。
        /// </summary>
        public static string GetMachineId()
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Environment.MachineName + "\n" + Environment.UserDomainName + "\n" + Environment.UserName));
                // The 32 hash bytes become 64 uppercase hex characters once the dashes are
                // removed.
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
    }
}
