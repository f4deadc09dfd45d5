// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException. Only what
// PritaLix's HardwareInventory calls. It parses a WQL "SELECT columns FROM class [WHERE PNPClass =
// '...' OR ...]" and answers from Linux: /sys/class/dmi/id (Win32_BaseBoard), /proc/cpuinfo
// (Win32_Processor), PCI display devices (Win32_VideoController), SMBIOS type 17 entries when
// readable (Win32_PhysicalMemory) and /sys/bus/usb/devices (Win32_PnPEntity). PRITALIX_SYSROOT,
// when set, is put in front of every path so a test or a try can point it at a folder it made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> props;

        internal ManagementBaseObject(Dictionary<string, object> props) { this.props = props; }

        public object this[string propertyName]
        {
            get
            {
                if (!props.TryGetValue(propertyName, out object v)) throw new ArgumentException("Not found: " + propertyName);
                return v;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }

        public int Count => items.Count;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Invalid query: " + query);
            string[] columns = m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
            IEnumerable<Dictionary<string, string>> rows;
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "win32_baseboard": rows = BaseBoard(); break;
                case "win32_processor": rows = Processors(); break;
                case "win32_videocontroller": rows = Video(); break;
                case "win32_physicalmemory": rows = Memory(); break;
                case "win32_pnpentity": rows = Usb(); break;
                default: throw new ArgumentException("Invalid class: " + m.Groups[2].Value);
            }
            if (m.Groups[3].Success)
            {
                var classes = new HashSet<string>(Regex.Matches(m.Groups[3].Value, @"PNPClass\s*=\s*'([^']*)'", RegexOptions.IgnoreCase)
                    .Cast<Match>().Select(w => w.Groups[1].Value), StringComparer.OrdinalIgnoreCase);
                rows = rows.Where(r => r.TryGetValue("PNPClass", out string c) && classes.Contains(c));
            }
            var list = new List<ManagementBaseObject>();
            foreach (var r in rows)
            {
                var props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string c in columns) props[c] = r.TryGetValue(c, out string v) ? v : null;
                list.Add(new ManagementBaseObject(props));
            }
            return new ManagementObjectCollection(list);
        }

        public void Dispose() { }

        private static string Root(string path) => (Environment.GetEnvironmentVariable("PRITALIX_SYSROOT") ?? "") + path;

        private static string Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch { return null; }
        }

        private static IEnumerable<string> Dirs(string path)
            => Directory.Exists(path) ? Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal) : Enumerable.Empty<string>();

        private static IEnumerable<Dictionary<string, string>> BaseBoard()
        {
            string dmi = Root("/sys/class/dmi/id/");
            string vendor = Read(dmi + "board_vendor"), product = Read(dmi + "board_name");
            if (vendor != null || product != null)
                yield return new Dictionary<string, string> { ["Manufacturer"] = vendor, ["Product"] = product };
        }

        private static IEnumerable<Dictionary<string, string>> Processors()
        {
            // One processor per physical package, as WMI lists them.
            string info = Read(Root("/proc/cpuinfo")) ?? "";
            var seen = new HashSet<string>();
            string name = null;
            foreach (string line in info.Split('\n').Append(""))
            {
                int colon = line.IndexOf(':');
                string key = colon < 0 ? line.Trim() : line.Substring(0, colon).Trim();
                string val = colon < 0 ? "" : line.Substring(colon + 1).Trim();
                if (key == "model name") name = val;
                else if (key == "physical id" && name != null && seen.Add(val)) yield return new Dictionary<string, string> { ["Name"] = name };
                else if (key == "" && name != null && seen.Count == 0) { seen.Add("0"); yield return new Dictionary<string, string> { ["Name"] = name }; }
            }
        }

        private static IEnumerable<Dictionary<string, string>> Video()
        {
            foreach (string dev in Dirs(Root("/sys/bus/pci/devices")))
            {
                string cls = Read(Path.Combine(dev, "class"));
                if (cls == null || !cls.StartsWith("0x03")) continue;
                string vendor = (Read(Path.Combine(dev, "vendor")) ?? "").Replace("0x", "");
                string device = (Read(Path.Combine(dev, "device")) ?? "").Replace("0x", "");
                yield return new Dictionary<string, string> { ["Name"] = "Display controller PCI\\VEN_" + vendor.ToUpperInvariant() + "&DEV_" + device.ToUpperInvariant() };
            }
        }

        private static IEnumerable<Dictionary<string, string>> Memory()
        {
            // SMBIOS type 17 (memory device): size word at 0x0C, string numbers for the device
            // locator at 0x10, manufacturer at 0x17 and part number at 0x1A.
            foreach (string entry in Dirs(Root("/sys/firmware/dmi/entries")).Where(d => Path.GetFileName(d).StartsWith("17-")))
            {
                byte[] raw;
                try { raw = File.ReadAllBytes(Path.Combine(entry, "raw")); } catch { continue; }
                if (raw.Length < 0x1B || raw[0] != 17 || raw[1] < 0x1B) continue;
                if ((raw[0x0C] | raw[0x0D]) == 0) continue;   // empty slot
                var strings = Encoding.ASCII.GetString(raw, raw[1], raw.Length - raw[1]).Split('\0');
                string S(int at) => raw[at] > 0 && raw[at] <= strings.Length ? strings[raw[at] - 1] : "";
                yield return new Dictionary<string, string> { ["Manufacturer"] = S(0x17), ["PartNumber"] = S(0x1A), ["DeviceLocator"] = S(0x10) };
            }
        }

        private static IEnumerable<Dictionary<string, string>> Usb()
        {
            // Devices, not interfaces: the interface classes decide HIDClass (03), MEDIA (01) or USB.
            foreach (string dev in Dirs(Root("/sys/bus/usb/devices")).Where(d => !Path.GetFileName(d).Contains(':')))
            {
                string name = string.Join(" ", new[] { Read(Path.Combine(dev, "manufacturer")), Read(Path.Combine(dev, "product")) }.Where(s => !string.IsNullOrEmpty(s)));
                if (Read(Path.Combine(dev, "bDeviceClass")) == "09")
                    name = Path.GetFileName(dev).StartsWith("usb") ? "USB Root Hub" : "Generic USB Hub";
                var ifClasses = Dirs(dev).Select(i => Read(Path.Combine(i, "bInterfaceClass"))).ToList();
                string pnp = ifClasses.Contains("03") ? "HIDClass" : ifClasses.Contains("01") ? "MEDIA" : "USB";
                yield return new Dictionary<string, string> { ["Name"] = name, ["PNPClass"] = pnp };
            }
        }
    }
}
