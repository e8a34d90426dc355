/*
 * Tests of VPNHelper running against the DotRas stub, each in a fresh temporary folder that holds
 * the phone book and the config store. Entry tests read rasphone.pbk back section by section to
 * check what creating and deleting wrote. Dial tests check connection state through IsConnected
 * and IsConnected00, polling where the state changes after a call. InTempFolder supplies the
 * folder, the polling helper and the section reader.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using openvpnlb;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALLALIX.Tests
{
    /// <summary>
    /// Each test runs in a fresh temporary folder, where the phone book and the config store live.
    /// </summary>
    public abstract class InTempFolder
    {
        protected InTempFolder()
        {
            // The "N" format gives 32 hex digits without hyphens. The folder is not deleted
            // afterwards.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Waits, at most ten seconds, until the condition holds.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            // 100 tries with a 100 ms sleep between them give the ten-second limit. The last call
            // after the loop gives the result, so a condition that turns true during the final
            // sleep still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// The fields of an entry in rasphone.pbk, joined by "|"; null when it has no section.
        /// </summary>
        protected static string Entry(string name)
        {
            string[] lines = File.ReadAllLines("rasphone.pbk");
            int start = Array.IndexOf(lines, "[" + name + "]");
            // The section's lines are joined until the first empty line, which the stub's Save
            // writes after each entry. For example, "[office]", "PhoneNumber=1", "Device=X", ""
            // gives "PhoneNumber=1|Device=X".
            return start < 0 ? null : string.Join("|", lines.Skip(start + 1).TakeWhile(l => l != ""));
        }
    }

    public class VPNHelperEntryTests : InTempFolder
    {
        [Fact]
        public void CreateMakesPptpAndL2tpEntriesAndReplacesAnExistingName()
        {
            new VPNHelper("127.0.0.1", "office", "u", "p").CreateOrUpdateVPN();
            Assert.Equal("PhoneNumber=127.0.0.1|Device=WAN Miniport (PPTP)|VpnStrategy=PptpOnly", Entry("office"));

            VPNHelper vpn = new VPNHelper();
            vpn.CreateOrUpdateVPN("home", "127.0.0.2", "l2tp");
            string home = Entry("home");
            // Fields appear in the order they were set: the three from creation, then
            // UsePreSharedKey, then PreSharedKey from UpdateCredentials.
            Assert.Equal("PhoneNumber=127.0.0.2|Device=WAN Miniport (L2TP)|VpnStrategy=L2tpOnly|UsePreSharedKey=1|PreSharedKey=<PRE_SHARED_KEY>", home);

            vpn.CreateOrUpdateVPN("office", "127.0.0.3");
            // Exactly one "[office]" header must exist, so creating an existing name replaces its
            // entry rather than adding a second one.
            Assert.Single(File.ReadAllLines("rasphone.pbk"), "[office]");
            Assert.Equal("PhoneNumber=127.0.0.3|Device=WAN Miniport (PPTP)|VpnStrategy=PptpOnly", Entry("office"));
            Assert.Equal(home, Entry("home"));
        }

        [Fact]
        public void DeleteRemovesOnlyThatEntryAndIgnoresAnUnknownName()
        {
            VPNHelper vpn = new VPNHelper();
            vpn.CreateOrUpdateVPN("office", "127.0.0.1");
            vpn.CreateOrUpdateVPN("home", "127.0.0.2", "l2tp");
            string home = Entry("home");

            vpn.TryDeleteVPN("office");
            Assert.Null(Entry("office"));
            Assert.Equal(home, Entry("home"));

            string book = File.ReadAllText("rasphone.pbk");
            vpn.TryDeleteVPN("missing");
            // Comparing the whole file shows that deleting an unknown name leaves the phone book's
            // text unchanged.
            Assert.Equal(book, File.ReadAllText("rasphone.pbk"));
        }
    }

    public class VPNHelperDialTests : InTempFolder
    {
        [Fact]
        public void DialCheckAndHangUpAnEntryWhoseNameAndLoginHoldSpacesAndQuotes()
        {
            // The spaces and double quotes in the name, user and password check that these values
            // reach the dial and hang-up steps intact.
            string name = "my \"office\" vpn";
            VPNHelper vpn = new VPNHelper("127.0.0.1", name, "user \"a\"", "pass \"word\"");
            vpn.CreateOrUpdateVPN();
            Assert.False(vpn.IsConnected(name));

            vpn.TryConnectVPN();
            Assert.True(WaitFor(() => vpn.IsConnected(name)));
            Assert.True(vpn.IsConnected00(name));

            vpn.TryDisConnectVPN();
            Assert.False(vpn.IsConnected(name));
            Assert.False(vpn.IsConnected00(name));
        }

        [Fact]
        public void DialingANameThatIsNotInThePhoneBookLeavesItNotConnected()
        {
            VPNHelper vpn = new VPNHelper();
            vpn.TryConnectVPN("missing", "user", "password");
            // A fixed one-second wait is used because the expected state is negative: WaitFor
            // would return at once while the entry is still not connected.
            Thread.Sleep(1000);
            Assert.False(vpn.IsConnected("missing"));
        }

        [Fact]
        public void OpenvpnStatusAsksTheNetworkAdaptersNotThePhoneBook()
        {
            VPNHelper vpn = new VPNHelper("127.0.0.1", "openvpn_status", "user", "password");
            vpn.CreateOrUpdateVPN();
            vpn.TryConnectVPN();
            // For this name the test expects IsConnected00 to turn true after dialing while
            // IsConnected stays false.
            Assert.True(WaitFor(() => vpn.IsConnected00("openvpn_status")));
            Assert.False(vpn.IsConnected("openvpn_status"));
        }
    }
}
