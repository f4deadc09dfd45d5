// What every test that starts the app needs: emulated sticks on the PawnIO stand-in, the
// placeholder SmbusI801.bin beside the exe, and one test at a time (they share the process's bus).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PritaLix.Tests;

internal static class Machine
{
    public const string Sticks = "0x71:DIMM_LED-0102:8,0x72:TS5111:6,0x73:AUDA0-E6K5-0101:10,0x74:AUMA-LED:0";
    public static readonly string Module = Path.Combine(AppContext.BaseDirectory, "SmbusI801.bin");

    static Machine()
    {
        Environment.SetEnvironmentVariable("PRITALIX_STICKS", Sticks);
        // No test touches the machine's own fans: the default hwmon root is an empty made folder.
        Environment.SetEnvironmentVariable("PRITALIX_HWMON", Folder());
        File.WriteAllBytes(Module, new byte[64]);
    }

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pritalix-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes each (relative path, text) pair under root, making the folders on the way.</summary>
    public static string Files(string root, params (string path, string text)[] files)
    {
        foreach (var (path, text) in files)
        {
            string full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    /// <summary>Starts the app's window on the emulated machine.</summary>
    public static MainForm Start()
    {
        var form = new MainForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>A second view of the emulated registers, as the bus holds them.</summary>
    public static int Reg(byte addr, ushort reg)
    {
        var bus = new Smbus();
        Assert.True(bus.Open(out string why), why);
        try { return new EneRam(bus).ReadReg(addr, reg); }
        finally { bus.Close(); }
    }

    public static T Find<T>(Control root, string text) where T : Control
        => root.Controls.Cast<Control>().Select(c => c is T t && c.Text == text ? t : Find<T>(c, text)).FirstOrDefault(c => c != null)!;

    public static string Log(MainForm form) => form.LogBox.Text;
}
