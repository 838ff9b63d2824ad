using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// Управляет корневыми сертификатами для серверов.
    /// Файлы ищутся в папке Certificates рядом с exe, иначе рядом с exe.
    /// Установка: LocalMachine\Root и CurrentUser\Root.
    /// </summary>
    public static class CertificateManager
    {
        private static readonly string[] CertFileNames = new[]
        {
            "ISRG_Root_X1.crt",
            "USERTrust_RSA_Root.crt",
            "Sectigo_R46_Root.crt",
            "VeltaTor_Root_CA.crt"
        };

        /// <summary>
        /// Устанавливает все необходимые корневые сертификаты.
        /// Обрабатываем ошибки внутри — не ронять app.
        /// </summary>
        public static void EnsureAllCertificates()
        {
            try
            {
                string exePath = AppDomain.CurrentDomain.BaseDirectory;
                string certDir = Path.Combine(exePath, "Certificates");
                if (!Directory.Exists(certDir))
                    certDir = exePath;

                foreach (string fileName in CertFileNames)
                {
                    string certPath = Path.Combine(certDir, fileName);
                    // Each file falls back to the exe folder on its own, so the two folders can be
                    // mixed.
                    if (!File.Exists(certPath))
                        certPath = Path.Combine(exePath, fileName);

                    if (File.Exists(certPath))
                        InstallCertificate(certPath);
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console, so certificate setup never stops app
                // startup.
                System.Console.WriteLine("[CertificateManager] EnsureAllCertificates error: " + ex.Message);
            }
        }

        /// <summary>
        /// Устанавливает корневой сертификат в LocalMachine\Root и CurrentUser\Root.
        /// </summary>
        public static bool InstallCertificate(string certFilePath)
        {
            try
            {
                if (!File.Exists(certFilePath))
                    return false;

                byte[] certBytes = File.ReadAllBytes(certFilePath);
                var cert = new X509Certificate2(certBytes);

                bool installed = InstallToStore(cert, StoreName.Root, StoreLocation.LocalMachine);
                // Success in either store counts as installed, so true does not mean LocalMachine
                // succeeded. That store usually needs elevation.
                installed |= InstallToStore(cert, StoreName.Root, StoreLocation.CurrentUser);

                // certutil для гарантированной установки в LocalMachine\Root
                try
                {
                    var psi = new ProcessStartInfo();
                    psi.FileName = "certutil.exe";
                    // -f overwrites an existing entry. The result is not checked, and the call
                    // waits at most 3 s.
                    psi.Arguments = string.Format("-addstore -f Root \"{0}\"", certFilePath);
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    using (var proc = Process.Start(psi))
                    {
                        if (proc != null) proc.WaitForExit(3000);
                    }
                }
                catch { }

                return installed;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[CertificateManager] Failed to install " + Path.GetFileName(certFilePath) + ": " + ex.Message);
                return false;
            }
        }

        private static bool InstallToStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadWrite);

                var existingCerts = store.Certificates;
                for (int i = 0; i < existingCerts.Count; i++)
                {
                    // A certificate with the same thumbprint already in the store counts as
                    // success, so repeated calls add nothing.
                    if (string.Equals(existingCerts[i].Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                store.Add(cert);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("[CertificateManager] Store add error ({0}/{1}): {2}", storeLocation, storeName, ex.Message));
                return false;
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
        }
    }
}
