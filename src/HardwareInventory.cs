/*
 * Builds a flat list of HwItem entries from WMI queries for the baseboard, processors, video
 * controllers, memory modules and selected plug-and-play devices, plus one fixed fan entry. Each
 * query goes through a helper that swallows failures, and property reads fall back to empty
 * strings. Scan therefore returns whatever part of the system it could read rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace PritaLix
{
    // Read-only listing of what's on the system, for the UI's hardware
    // summary. Purely informational.
    internal static class HardwareInventory
    {
        public static List<HwItem> Scan()
        {
            List<HwItem> items = new List<HwItem>();

            foreach (ManagementBaseObject bb in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
            {
                // A missing part can leave a leading or trailing space, since Str trims each part
                // but not the joined result.
                items.Add(new HwItem { Category = "Motherboard", Name = Str(bb, "Manufacturer") + " " + Str(bb, "Product"), Note = "ARGB headers not supported yet" });
            }

            foreach (ManagementBaseObject cpu in Query("SELECT Name FROM Win32_Processor"))
            {
                items.Add(new HwItem { Category = "CPU", Name = Str(cpu, "Name"), Note = "no lighting" });
            }

            foreach (ManagementBaseObject gpu in Query("SELECT Name FROM Win32_VideoController"))
            {
                items.Add(new HwItem { Category = "GPU", Name = Str(gpu, "Name"), Note = "GPU lights not supported yet" });
            }

            foreach (ManagementBaseObject ram in Query("SELECT Manufacturer, PartNumber, DeviceLocator FROM Win32_PhysicalMemory"))
            {
                // RAM modules are flagged as a drivable zone type.
                items.Add(new HwItem { Category = "RAM", Name = Str(ram, "Manufacturer") + " " + Str(ram, "PartNumber") + " (" + Str(ram, "DeviceLocator") + ")", IsRam = true });
            }

            // Added every time, whether or not any fan hardware exists.
            items.Add(new HwItem { Category = "Fans", Name = "Fan controller", Note = "speed control only, not lights" });

            // Other HID, media and USB devices, skipping hubs and root ports.
            foreach (ManagementBaseObject usb in Query("SELECT Name, PNPClass FROM Win32_PnPEntity WHERE PNPClass = 'HIDClass' OR PNPClass = 'MEDIA' OR PNPClass = 'USB'"))
            {
                string n = Str(usb, "Name");
                // The checks are case-sensitive substring tests, and blank names are skipped as
                // well.
                if (string.IsNullOrWhiteSpace(n) || n.Contains("Hub") || n.Contains("Root")) continue;
                // Category takes the device's PNPClass, such as HIDClass, instead of a fixed
                // label.
                items.Add(new HwItem { Category = Str(usb, "PNPClass"), Name = n, Note = "not supported yet" });
            }

            return items;
        }

        static List<ManagementBaseObject> Query(string wql)
        {
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(wql))
                {
                    // Objects are collected before the searcher is disposed. On a query error, the
                    // results gathered so far are still returned.
                    foreach (var o in s.Get()) result.Add(o);
                }
            }
            catch { }
            return result;
        }

        static string Str(ManagementBaseObject o, string prop)
        {
            // A missing or null property gives an empty string instead of an exception.
            try { object v = o[prop]; return (v == null ? "" : v.ToString()).Trim(); }
            catch { return ""; }
        }
    }

    internal sealed class HwItem
    {
        public string Name;
        public string Category;   // "Motherboard", "CPU", "GPU", "RAM", "Fans", or a USB PNPClass
        public string Note;       // why it's listed even though it can't really be driven yet
        public bool IsRam;        // RAM module
    }
}
