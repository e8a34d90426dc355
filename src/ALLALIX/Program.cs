/*
 * A command-line front end that takes the first argument as a command and passes the rest to
 * VPNHelper or ConfigStore, printing their results and returning 0 on a handled command. An
 * unknown command, or one with too few arguments, prints the usage line and returns 1. The connect
 * command takes its user and password from ConfigStore, so a line only dials with the login that
 * an earlier save stored.
 */
using System;
using openvpnlb;

namespace ALLALIX
{
    class Program
    {
        /// <summary>
        /// 程序入口，每个命令执行一项操作，在当前文件夹中工作
        /// </summary>
        static int Main(string[] args)
        {
            VPNHelper vpn = new VPNHelper();
            // With no arguments the command is "", so the usage branch runs.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "save" && args.Length > 2)
            {
                Console.WriteLine(ConfigStore.Set_UserInfo_Config(args[1], args[2]));
            }
            else if (command == "user")
            {
                Console.WriteLine(ConfigStore.Get_UserId_Config());
            }
            else if (command == "create" && args.Length > 2)
            {
                Linechannel line = new Linechannel();
                line.ChannelName = args[1];
                // The line type is "pptp" unless a fourth argument is given. The Linechannel
                // object here only carries the name and type into the call.
                line.ChannelType = args.Length > 3 ? args[3] : "pptp";
                Console.WriteLine(vpn.CreateOrUpdateVPN(line.ChannelName, args[2], line.ChannelType));
            }
            else if (command == "connect" && args.Length > 1)
            {
                // The connect, disconnect, delete and stopopenvpn commands print nothing
                // themselves.
                vpn.TryConnectVPN(args[1], ConfigStore.Get_UserId_Config(), ConfigStore.Get_PassWord_Config());
            }
            else if (command == "status" && args.Length > 1)
            {
                Console.WriteLine(vpn.IsConnected(args[1]));
            }
            else if (command == "disconnect" && args.Length > 1)
            {
                vpn.TryDisConnectVPN(args[1]);
            }
            else if (command == "delete" && args.Length > 1)
            {
                vpn.TryDeleteVPN(args[1]);
            }
            else if (command == "stopopenvpn")
            {
                vpn.DisConnectOPENVPN();
            }
            else
            {
                Console.WriteLine("usage: ALLALIX save USER PASSWORD | user | create NAME SERVER [pptp|l2tp] | connect NAME | status NAME | disconnect NAME | delete NAME | stopopenvpn");
                // This is also reached by "save" with only a user name, or by any command missing
                // its NAME argument.
                return 1;
            }
            return 0;
        }
    }
}
