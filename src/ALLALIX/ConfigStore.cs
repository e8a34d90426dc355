/*
 * Keeps a user id and password in a resource file at openvpn/Configr.db, a path relative to the
 * working directory. Set_UserInfo_Config rewrites the whole file with both entries and encrypts
 * the password with Windows data protection for the current user. The two getters each reopen the
 * file and scan every entry for their key, ignoring case. They return an empty string when the
 * file, the key or decryption is missing or fails. Nothing is cached, so each read reflects the
 * file as last written.
 */
using System;
using System.Windows.Forms;
using System.Resources;
using System.Drawing.Imaging;
using System.Collections;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Authentication;//加上这个 具有SslProtocols.Tls12这个东西
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;

namespace ALLALIX
{
    class ConfigStore
    {
        //读取配置
        public static string Get_UserId_Config() {
            string users = "";
            try
            {
                // Opening throws when the file is absent; the empty catch below turns that into an
                // empty result.
                using (ResourceReader resourceReader = new ResourceReader("openvpn/Configr.db"))
                {
                    IDictionaryEnumerator enumerator = resourceReader.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        // The key match ignores case, so "userid" also matches; if several entries
                        // matched, the last one read would win.
                        if (enumerator.Key.ToString().Equals("UserId", StringComparison.OrdinalIgnoreCase))
                        {
                            users = enumerator.Value.ToString();
                        }
                    }
                }
            }
            catch { }
            if (string.IsNullOrEmpty(users)) { users = ""; }
            return users;
        }
        //读取密码配置
        public static string Get_PassWord_Config() {
            string pass = "";
            try
            {
                using (ResourceReader resourceReader = new ResourceReader("openvpn/Configr.db"))
                {
                    IDictionaryEnumerator enumerator = resourceReader.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        // The key keeps the spelling used by Set_UserInfo_Config; both must change
                        // together or saved passwords are no longer found.
                        if (enumerator.Key.ToString().Equals("PassWorld", StringComparison.OrdinalIgnoreCase))
                        {
                            // The password is saved encrypted for the current user; a file saved before that
                            // holds it as plain text.
                            pass = enumerator.Value is byte[] ? Encoding.UTF8.GetString(ProtectedData.Unprotect((byte[])enumerator.Value, null, DataProtectionScope.CurrentUser)) : enumerator.Value.ToString();
                        }
                    }
                }
            }
            catch { }
            if (string.IsNullOrEmpty(pass)) { pass = ""; }
            return pass;
        }
        /// <summary>
        /// Writes both values into one new file; returns false instead of throwing when the
        /// directory or file can't be written.
        /// </summary>
        public static bool Set_UserInfo_Config(string UserId, string PassWorld)
        {
            try
            {
                // Null becomes empty so the file always holds both keys.
                if (string.IsNullOrEmpty(UserId)) { UserId = ""; }
                if (string.IsNullOrEmpty(PassWorld)) { PassWorld = ""; }
                if (!System.IO.Directory.Exists("openvpn"))
                {
                    System.IO.Directory.CreateDirectory("openvpn");
                }
                // ResourceWriter creates or truncates the file, so any entry not written below is
                // lost.
                using (ResourceWriter resourceWriter = new ResourceWriter("openvpn/Configr.db"))
                {
                    resourceWriter.AddResource("UserId", UserId);
                    // Only the same Windows user can decrypt this blob; under another account
                    // Unprotect in Get_PassWord_Config throws, and that method then returns an
                    // empty string.
                    resourceWriter.AddResource("PassWorld", ProtectedData.Protect(Encoding.UTF8.GetBytes(PassWorld), null, DataProtectionScope.CurrentUser));
                    resourceWriter.Generate();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
 }
