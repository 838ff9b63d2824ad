namespace Ikev2VPN.Common
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// DPAPI-based encryption for sensitive values stored in memory / INI.
    /// Keys are scoped to the current user account.
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// Fixed entropy that must stay byte-identical; changing it makes every stored "ENC:" value
        /// fail to decrypt, and DecryptSecret would then return "".
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TitanVPN_DPAPI_2026_Secure");

        /// <summary>
        /// Encrypt a plaintext secret with DPAPI and return a base64 string.
        /// </summary>
        public static string EncryptSecret(string plainText)
        {
            // Null and empty both map to "", so a round trip never yields null.
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                byte[] encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
                return "ENC:" + Convert.ToBase64String(encrypted);
            }
            catch
            {
                return plainText;
            }
        }

        /// <summary>
        /// Decrypt a base64 string previously produced by EncryptSecret.
        /// </summary>
        public static string DecryptSecret(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return "";
            try
            {
                // Values without the "ENC:" prefix are treated as legacy plaintext and returned as
                // they are.
                if (cipherText.StartsWith("ENC:"))
                {
                    byte[] encrypted = Convert.FromBase64String(cipherText.Substring(4));
                    byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(decrypted);
                }
                return cipherText;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Overwrite the file content with zeros before deletion.
        /// </summary>
        public static void SecureDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    // Writes at least 64 zero bytes, so an empty file is still overwritten before
                    // deletion.
                    long length = Math.Max(info.Length, 64L);
                    byte[] zeros = new byte[length];
                    File.WriteAllBytes(path, zeros);
                    File.Delete(path);
                }
            }
            catch { }
        }
    }
}
