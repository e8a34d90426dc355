/*
 * Creates, dials, hangs up and removes Windows dial-up VPN entries. It uses DotRas for the
 * phonebook and connection state, and the system's rasdial.exe for connecting and disconnecting.
 * An instance carries a VPN name, server address, user name and password, and each parameterless
 * method forwards these to its overload, so the properties must be set first. A usual order is
 * CreateOrUpdateVPN, then TryConnectVPN, then IsConnected to poll for the result, and
 * TryDisConnectVPN or TryDeleteVPN to undo it. The create, connect, disconnect and delete methods
 * catch every exception, so their failures show only as a false return or a connection that never
 * appears. OpenVPN is handled apart: IsConnected looks for a TAP adapter that is up, and
 * DisConnectOPENVPN ends its processes.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using DotRas;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace openvpnlb
{
    /// <summary>
    /// VpnHelper类，
    /// 实现了VPN建立、拨号、挂断，
    /// 采用DotRas库，非常方便
    /// </summary>
    public class VPNHelper
    {
        //获取系统盘路径，尝试连接VPN要用到该磁盘路径
        private static string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\";
        //rasdial.exe文件名
        private static string RasDialFileName = "rasdial.exe";
        //将rasdial.exe完整路径合并为VPNPROCESS
        private static string VPNPROCESS = WinDir + RasDialFileName;

        /// <summary>
        /// 用于ping VPN的IP，判断是否与VPN连接
        /// </summary>
        public  string IPToPing { get; set; }

        /// <summary>
        /// 用于连接VPN时的必要输入
        /// </summary>
        public  string PassWord { get; set; }

        /// <summary>
        /// 用于连接VPN时的必要输入
        /// </summary>
        public  string UserName { get; set; }

        /// <summary>
        /// VPN的名称
        /// </summary>
        public  string VPNName { get; set; }
        
        /// <summary>
        /// 创建一个VpnHelper实例化对象，输入连接VPN的必要信息
        /// </summary>
        /// <param name="_vpnIP">用于ping VPN的IP，判断是否与VPN连接</param>
        /// <param name="_vpnName">VPN的名称</param>
        /// <param name="_userName">用于连接VPN时的必要输入</param>
        /// <param name="_passWord">用于连接VPN时的必要输入</param>
        public VPNHelper(string _vpnIP, string _vpnName, string _userName, string _passWord)
        {
            this.IPToPing = _vpnIP;
            this.VPNName = _vpnName;
            this.UserName = _userName;
            this.PassWord = _passWord;
        }

        /// <summary>
        /// 空的构造函数
        /// </summary>
        public VPNHelper() { }

        #region 核心方法

        /// <summary>
        /// 建立pptp连接虚拟专用网，
        /// </summary>
        public bool CreateOrUpdateVPN()
        {
            // IPToPing doubles as the server address of the entry, and the type is fixed to pptp
            // here.
            return this.CreateOrUpdateVPN(this.VPNName, this.IPToPing, "pptp");
        }

        /// <summary>
        /// 根据传入参数创建或更新VPN
        /// </summary>
        /// <param name="updateVPNname">VPN名称</param>
        /// <param name="updateVPNip">VPN的IP地址</param>
        /// <param name="connType">VPN连接类型</param>
        public bool CreateOrUpdateVPN(string updateVPNname, string updateVPNip, string connType = "pptp")
        {
            // Returns false on any failure instead of throwing.
            try
            {
                RasEntry rasEntry;

                RasPhoneBook phoneLib = new RasPhoneBook();

                phoneLib.Open();
                //如果存在这个VPN实体，就删除它
                if (phoneLib.Entries.Contains(updateVPNname))
                {
                    // Removing first lets one call both create and update: a second call with the
                    // same name replaces the entry with fresh settings instead of failing on a
                    // duplicate name.
                    phoneLib.Entries.Remove(updateVPNname);
                }
                //如果连接类型不是pptp（意味着是l2tp或其他类型）
                if (!connType.Contains("pptp"))
                {
                    //使用新的实体参数创建VPN链接
                    rasEntry = RasEntry.CreateVpnEntry(updateVPNname, updateVPNip, RasVpnStrategy.L2tpOnly, RasDevice.GetDeviceByName("(L2TP)", RasDeviceType.Vpn));

                    //使用l2tp需要详细配置
                    rasEntry.Options.UsePreSharedKey = true;
                    // The entry is added to the phonebook before its credentials are set, because
                    // UpdateCredentials acts on an entry stored in a phonebook.
                    phoneLib.Entries.Add(rasEntry);
                    // Stores the pre-shared key as the client key of this entry.
                    rasEntry.UpdateCredentials(RasPreSharedKey.Client, "<PRE_SHARED_KEY>");

                }
                else
                {
                    //使用新的实体参数创建VPN链接
                    rasEntry = RasEntry.CreateVpnEntry(updateVPNname, updateVPNip, RasVpnStrategy.PptpOnly, RasDevice.GetDeviceByName("(PPTP)", RasDeviceType.Vpn));
                    //添加RAS实体到RAS电话本中
                    phoneLib.Entries.Add(rasEntry);
                }
                // Reached only after one of the two branches added the entry; any type string
                // without a lowercase "pptp", "PPTP" included, took the L2TP branch.
                return true;
            }
            catch (Exception)
            {
                // A failure after Remove leaves the old entry deleted and no new one in its place.
                return false;
            }
        }

        /// <summary>
        /// 尝试连接VPN。该方法会建立新的进程，
        /// 调用rasdial.exe，传入连接名、用户名和密码
        /// </summary>
        public void TryConnectVPN()
        {
            this.TryConnectVPN(this.VPNName, this.UserName, this.PassWord);
        }

        /// <summary>
        /// 尝试连接VPN，该方法会建立新的进程，
        /// 调用rasdial.exe，传入连接名、用户名和密码
        /// </summary>
        /// <param name="connVpnName">VPN的名称</param>
        /// <param name="connUserName">用于连接VPN时的必要输入</param>
        /// <param name="connPassWord">用于连接VPN时的必要输入</param>
        public void TryConnectVPN(string connVpnName, string connUserName, string connPassWord)
        {
            try
            {
                // Each value is quoted on its own so that names or passwords with spaces or quotes
                // stay one argument each; rasdial takes entry name, user and password in that
                // order.
                string args = string.Format("{0} {1} {2}", QuoteArgument(connVpnName), QuoteArgument(connUserName), QuoteArgument(connPassWord));
                ProcessStartInfo connVPNPSI = new ProcessStartInfo(VPNPROCESS, args);
                connVPNPSI.CreateNoWindow = true;
                connVPNPSI.UseShellExecute = false;
                // The process is not waited on, so this returns before dialing ends; call
                // IsConnected afterwards to learn the result.
                Process.Start(connVPNPSI);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 尝试断开VPN。该方法会建立新的进程，
        /// 调用rasdial.exe，传入VPN名称，rasdial.exe识别后进行断开操作
        /// </summary>
        public void TryDisConnectVPN()
        {
            this.TryDisConnectVPN(this.VPNName);
        }

        /// <summary>
        /// 尝试断开VPN。该方法会建立新的进程，
        /// 调用rasdial.exe，传入VPN名称，rasdial.exe识别后进行断开操作
        /// </summary>
        /// <param name="disConnVpnName">VPN名称</param>
        public void TryDisConnectVPN(string disConnVpnName)
        {
            try
            {
                // The /d switch makes rasdial hang up the named entry instead of dialing it.
                string arg = string.Format("{0} /d", QuoteArgument(disConnVpnName));
                Process ExeProcess = new Process();
                ExeProcess.StartInfo.FileName = VPNPROCESS;
                ExeProcess.StartInfo.Arguments = arg;
                ExeProcess.StartInfo.CreateNoWindow = true;
                ExeProcess.StartInfo.UseShellExecute = false;
                ExeProcess.Start();
                // Unlike TryConnectVPN, this blocks until rasdial exits, so the hang-up attempt is
                // over when it returns.
                ExeProcess.WaitForExit();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 将参数加上引号并转义，作为命令行中的单个参数
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null becomes an empty quoted argument, so the arguments after it keep their
            // positions.
            if (value == null) { value = ""; }
            // Doubles each run of backslashes before a quote and escapes the quote. For example,
            // a"b becomes a\"b, and x\"y becomes x\\\"y, so a program that splits its command line
            // by the usual Windows rules reads back the original text.
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled so they don't escape the closing quote: c:\dir\
            // becomes c:\dir\\, which is then wrapped as "c:\dir\\".
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// 尝试删除VPN。
        /// </summary>
        public void TryDeleteVPN()
        {
            this.TryDeleteVPN(this.VPNName);
        }

        /// <summary>
        /// 尝试删除VPN。
        /// </summary>
        public void TryDeleteVPN(string delVpnName)
        {
            try
            {
                RasPhoneBook phoneLib = new RasPhoneBook();
                phoneLib.Open();

                // Deleting an absent name does nothing; phonebook errors are swallowed, so callers
                // can't tell whether a removal happened.
                if (phoneLib.Entries.Contains(delVpnName))
                {
                    phoneLib.Entries.Remove(delVpnName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 判断连接VPN是否成功
        /// </summary>
        /// <param name="VpnName"></param>
        /// <returns></returns>
        public bool IsConnected(string VpnName)
        {
            bool isConnect = false;
            // The reserved name openvpn_status switches from RAS connections to network adapters,
            // since OpenVPN does not appear among RAS connections.
            if (VpnName != "openvpn_status")
            {
                RasConnection[] rasConnections = RasConnection.GetActiveConnections();

                foreach (RasConnection vpn in rasConnections)
                {
                    // A connection counts only once it has IP projection info, meaning an address
                    // was negotiated; while still dialing, it has the name but no IP projection.
                    if (vpn.EntryName == VpnName && vpn.GetProjectionInfo(RasProjectionType.IP) != null)
                    {
                        isConnect = true;
                        break;
                    }
                }
            }
            else
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus == OperationalStatus.Up)
                    {
                        // Any up adapter whose description contains the case-sensitive text
                        // TAP-Windows Adapter counts, whichever program opened it.
                        if ((n.Description.IndexOf("TAP-Windows Adapter") > -1) && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        {
                            isConnect = true;
                            break;
                        }
                    }
                }
            }
            return isConnect;
        }
        #region 可能无法使用的判断是否能连接到VPN
        /// <summary>
        /// 判断是否已经建立vpn
        /// 未成功
        /// </summary>
        /// <param name="VpnName"></param>
        /// <returns></returns>
        public bool IsConnected00(string VpnName)
        {
            bool isConneted;
            Process pro = new Process();
            pro.StartInfo.FileName = "cmd.exe";
            pro.StartInfo.UseShellExecute = false;
            pro.StartInfo.RedirectStandardInput = true;
            pro.StartInfo.RedirectStandardOutput = true;
            pro.StartInfo.RedirectStandardError = true;
            pro.StartInfo.CreateNoWindow = true;
            pro.Start();
            // Runs rasdial with no arguments through cmd, which lists the connected entries.
            pro.StandardInput.WriteLine(RasDialFileName);
            pro.StandardInput.WriteLine("exit");
            // ReadToEnd returns once cmd has exited on the exit command above; the name is escaped
            // and matched literally anywhere in the output, so text that merely contains it also
            // matches.
            string result = pro.StandardOutput.ReadToEnd();
            pro.Close();
            //匹配进程是否打开，如果名称包含传入vpnName，那么isConneted将会是true
            isConneted = new Regex(Regex.Escape(VpnName), RegexOptions.Multiline).IsMatch(result);
            return isConneted;
        }
        #endregion
        #endregion

        #region 新增用来解决禁止ping
        public void DisConnectOPENVPN()
        {

            // Every local process named openvpn, or whose name starts with obfsproxy, is killed
            // without waiting for it to exit; a Kill that throws stops the loop and leaves this
            // method.
            foreach (Process p in Process.GetProcesses("."))
            {
                if (p.ProcessName.StartsWith("obfsproxy") || p.ProcessName == "openvpn")
                {
                    p.Kill();
                }
            }
        }
        #endregion
    }
}
