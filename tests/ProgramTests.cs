/*
 * End-to-end tests that start the built ALLALIX.exe as a child process in the temporary folder
 * InTempFolder sets up, then check its printed output and the config store file on disk. The first
 * test runs save, user, create, connect and status in that order, because connect uses the login
 * that save stored. The other tests call ConfigStore and VPNHelper directly: one checks the
 * store's failure cases, and one checks that stopopenvpn ends processes by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using openvpnlb;
using Xunit;

namespace ALLALIX.Tests
{
    public class ProgramTests : InTempFolder
    {
        /// <summary>
        /// Runs the built ALLALIX.exe in the current folder and returns what it prints.
        /// </summary>
        private static string Run(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ALLALIX.exe"), arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process program = Process.Start(start))
            {
                string output = program.StandardOutput.ReadToEnd();
                // Reading the output to the end before WaitForExit keeps the child from blocking
                // on a full output pipe.
                program.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void SaveTheLoginThenCreateAndConnectALine()
        {
            // With nothing saved, user prints only a newline, so the stored user id reads as "".
            Assert.Equal(Environment.NewLine, Run("user"));
            Assert.Equal("True" + Environment.NewLine, Run("save alice secret"));
            // The password must not appear as plain text in openvpn/Configr.db, yet ConfigStore
            // must still read it back as "secret".
            Assert.DoesNotContain("secret", File.ReadAllText("openvpn/Configr.db"));
            Assert.Equal("secret", ConfigStore.Get_PassWord_Config());
            Assert.Equal("alice" + Environment.NewLine, Run("user"));

            Run("create office 127.0.0.1");
            Run("connect office");
            // Status is polled through WaitFor for up to ten seconds, not checked once.
            Assert.True(WaitFor(() => Run("status office").StartsWith("True")));
        }

        [Fact]
        public void SaveFailsAndTheLoginReadsEmptyWhenTheStoreIsNotAFolderOrNotReadable()
        {
            // A plain file named openvpn sits where the store folder belongs, so saving must
            // return false. Afterwards a Configr.db holding arbitrary text must read back as empty
            // strings.
            File.WriteAllText("openvpn", "");
            Assert.False(ConfigStore.Set_UserInfo_Config("alice", "secret"));
            File.Delete("openvpn");
            Directory.CreateDirectory("openvpn");
            File.WriteAllText("openvpn/Configr.db", "not a resource file");
            Assert.Equal("", ConfigStore.Get_UserId_Config());
            Assert.Equal("", ConfigStore.Get_PassWord_Config());
        }

        [Fact]
        public void StopOpenVPNEndsTheOpenvpnAndObfsproxyProcesses()
        {
            Process openvpn = StartSleep("openvpn");
            Process obfsproxy = StartSleep("obfsproxy");
            new VPNHelper().DisConnectOPENVPN();
            Assert.True(openvpn.WaitForExit(10000));
            Assert.True(obfsproxy.WaitForExit(10000));
        }

        private static Process StartSleep(string name)
        {
            // A copy of /bin/sleep under the wanted name gives a process with that name for 60
            // seconds. This needs a host that has /bin/sleep.
            File.Copy("/bin/sleep", name);
            Process process = Process.Start(Path.GetFullPath(name), "60");
            Assert.True(WaitFor(() => Process.GetProcessesByName(name).Length > 0));
            return process;
        }
    }
}
