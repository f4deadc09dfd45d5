/*
 * Builds a fake system root with DMI, cpuinfo, PCI and USB entries and points PRITALIX_SYSROOT at
 * it. It then compares the hardware list row by row, with each row's columns joined by "|". The
 * variable is cleared in finally so later tests see the real root.
 */
namespace PritaLix.Tests;

public class HardwareTests
{
    [Fact]
    public void StartListsTheHardwareFoundSkippingHubs()
    {
        string root = Machine.Files(Machine.Folder(),
            ("sys/class/dmi/id/board_vendor", "ASUSTeK COMPUTER INC.\n"), ("sys/class/dmi/id/board_name", "ROG STRIX B650E-F\n"),
            ("proc/cpuinfo", "processor\t: 0\nmodel name\t: AMD Ryzen 7 7800X3D\nphysical id\t: 0\n\nprocessor\t: 1\nmodel name\t: AMD Ryzen 7 7800X3D\nphysical id\t: 0\n"),
            ("sys/bus/pci/devices/0000:01:00.0/class", "0x030000"), ("sys/bus/pci/devices/0000:01:00.0/vendor", "0x10de"),
            ("sys/bus/pci/devices/0000:01:00.0/device", "0x2684"), ("sys/bus/pci/devices/0000:00:1f.4/class", "0x0c0500"),
            ("sys/bus/usb/devices/usb1/bDeviceClass", "09"),
            ("sys/bus/usb/devices/1-2/manufacturer", "Logitech"), ("sys/bus/usb/devices/1-2/product", "G502 HERO"),
            ("sys/bus/usb/devices/1-2/1-2:1.0/bInterfaceClass", "03"));
        Environment.SetEnvironmentVariable("PRITALIX_SYSROOT", root);
        try
        {
            using var form = Machine.Start();
            Assert.Equal(new[]
            {
                "Motherboard|ASUSTeK COMPUTER INC. ROG STRIX B650E-F|ARGB headers not supported yet",
                "CPU|AMD Ryzen 7 7800X3D|no lighting",
                "GPU|Display controller PCI\\VEN_10DE&DEV_2684|GPU lights not supported yet",
                "Fans|Fan controller|speed control only, not lights",
                "HIDClass|Logitech G502 HERO|not supported yet",
            }, form.HardwareList.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
        }
        finally { Environment.SetEnvironmentVariable("PRITALIX_SYSROOT", null); }
    }
}
