// Stand-in for the DotRas library (Windows' Remote Access Service), which can't be had here.
// It holds only the members that VPNHelper calls. The phone book is the file rasphone.pbk in the
// current folder, an [entry name] section an entry with its fields as Key=Value lines; the active
// connections are the names, one a line, that the rasdial.exe stand-in keeps in rasconnections.txt
// beside it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace DotRas
{
    public enum RasVpnStrategy { PptpOnly, L2tpOnly }

    public enum RasDeviceType { Vpn }

    public enum RasPreSharedKey { Client }

    public enum RasPhoneBookType { AllUsers }

    public enum RasProjectionType { IP }

    public class RasDevice
    {
        // The VPN devices of this stand-in host.
        private static readonly string[] Devices = { "WAN Miniport (PPTP)", "WAN Miniport (L2TP)" };

        public string Name { get; private set; }

        public static RasDevice GetDeviceByName(string name, RasDeviceType deviceType)
        {
            // The deviceType argument is ignored here and the first built-in name containing the
            // text is returned. DotRas also filters devices by their type.
            string found = Devices.FirstOrDefault(d => d.Contains(name));
            return found == null ? null : new RasDevice { Name = found };
        }
    }

    public class RasEntryOptions
    {
        private readonly Dictionary<string, string> fields;

        internal RasEntryOptions(Dictionary<string, string> fields)
        {
            this.fields = fields;
        }

        public bool UsePreSharedKey
        {
            get { return this.fields.ContainsKey("UsePreSharedKey") && this.fields["UsePreSharedKey"] == "1"; }
            set { this.fields["UsePreSharedKey"] = value ? "1" : "0"; }
        }
    }

    public class RasEntry
    {
        internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
        internal RasPhoneBook Owner;

        internal RasEntry(string name)
        {
            this.Name = name;
            this.Options = new RasEntryOptions(this.Fields);
        }

        public string Name { get; private set; }

        public RasEntryOptions Options { get; private set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            RasEntry entry = new RasEntry(name);
            entry.Fields["PhoneNumber"] = serverAddress;
            entry.Fields["Device"] = device.Name;
            entry.Fields["VpnStrategy"] = strategy.ToString();
            return entry;
        }

        public void UpdateCredentials(RasPreSharedKey key, string value)
        {
            if (this.Owner == null)
            {
                throw new InvalidOperationException("The entry is in no phone book.");
            }
            this.Fields["PreSharedKey"] = value;
            this.Owner.Save();
        }
    }

    public class RasEntryCollection : KeyedCollection<string, RasEntry>
    {
        private readonly RasPhoneBook owner;

        internal RasEntryCollection(RasPhoneBook owner)
        {
            this.owner = owner;
        }

        protected override string GetKeyForItem(RasEntry item)
        {
            return item.Name;
        }

        protected override void InsertItem(int index, RasEntry item)
        {
            base.InsertItem(index, item);
            item.Owner = this.owner;
            this.owner.Save();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Owner = null;
            base.RemoveItem(index);
            this.owner.Save();
        }
    }

    public class RasPhoneBook
    {
        private string path;

        public RasPhoneBook()
        {
            this.Entries = new RasEntryCollection(this);
        }

        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            // The phoneBookType argument is ignored and the file is always in the current folder.
            // DotRas returns the Windows phone book path for the given type.
            return Path.GetFullPath("rasphone.pbk");
        }

        public void Open()
        {
            // Entries read from the file are not written back while it is being read.
            this.path = null;
            this.Entries.Clear();
            string file = GetPhoneBookPath(RasPhoneBookType.AllUsers);
            RasEntry entry = null;
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    entry = new RasEntry(line.Substring(1, line.Length - 2));
                    this.Entries.Add(entry);
                }
                else if (entry != null && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    entry.Fields[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
            this.path = file;
        }

        internal void Save()
        {
            if (this.path == null)
            {
                return;
            }
            StringBuilder text = new StringBuilder();
            foreach (RasEntry entry in this.Entries)
            {
                text.AppendLine("[" + entry.Name + "]");
                foreach (KeyValuePair<string, string> field in entry.Fields)
                {
                    text.AppendLine(field.Key + "=" + field.Value);
                }
                text.AppendLine();
            }
            File.WriteAllText(this.path, text.ToString());
        }
    }

    public class RasConnection
    {
        public string EntryName { get; private set; }

        public static RasConnection[] GetActiveConnections()
        {
            string list = Path.Combine(Path.GetDirectoryName(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers)), "rasconnections.txt");
            if (!File.Exists(list))
            {
                return new RasConnection[0];
            }
            return File.ReadAllLines(list).Where(n => n != "").Select(n => new RasConnection { EntryName = n }).ToArray();
        }

        public object GetProjectionInfo(RasProjectionType projectionType)
        {
            // A new object is always returned, whatever the connection's state or the projection
            // type asked for.
            return new object();
        }
    }
}
