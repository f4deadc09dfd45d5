/*
 * Opens the PawnIO driver through PawnIOLib.dll, loads the SmbusI801 module read from the exe's
 * folder, and runs single SMBus transfers through its "ioctl_smbus_xfer" function. Every call
 * returns false or -1 when the bus is not open or the transfer fails.
 */
using System.Runtime.InteropServices;

namespace PritaLix;

/// <summary>The app's SMBus, driven through the PawnIO SmbusI801 module.</summary>
internal sealed class Smbus
{
    [DllImport("PawnIOLib.dll")] private static extern int pawnio_open(out IntPtr handle);
    [DllImport("PawnIOLib.dll")] private static extern int pawnio_load(IntPtr handle, byte[] blob, UIntPtr size);
    [DllImport("PawnIOLib.dll")] private static extern int pawnio_execute(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string name, ulong[] input, UIntPtr inSize, ulong[] output, UIntPtr outSize, out UIntPtr returnSize);
    [DllImport("PawnIOLib.dll")] private static extern int pawnio_close(IntPtr handle);

    private const int QUICK = 0, BYTE_DATA = 2, WORD_DATA = 3, I2C_BLOCK_DATA = 8;
    private const int WRITE = 0, READ = 1;
    private IntPtr handle;

    /// <summary>Opens the driver and loads the module; why tells what failed.</summary>
    public bool Open(out string why)
    {
        why = "";
        try
        {
            string module = Path.Combine(AppContext.BaseDirectory, "SmbusI801.bin");
            if (!File.Exists(module)) { why = "SmbusI801.bin is missing next to PritaLix.exe"; return false; }
            int hr = pawnio_open(out IntPtr h);
            if (hr != 0 || h == IntPtr.Zero) { why = $"PawnIO could not be opened (0x{hr:X8})"; return false; }
            byte[] blob = File.ReadAllBytes(module);
            hr = pawnio_load(h, blob, (UIntPtr)blob.Length);
            if (hr != 0) { pawnio_close(h); why = $"the SmbusI801 module did not load (0x{hr:X8})"; return false; }
            handle = h;
            return true;
        }
        catch (DllNotFoundException) { why = "PawnIOLib.dll not found"; }
        catch (EntryPointNotFoundException) { why = "PawnIOLib.dll is not the PawnIO library"; }
        catch (Exception ex) { why = ex.Message; }
        return false;
    }

    public void Close()
    {
        if (handle == IntPtr.Zero) return;
        try { pawnio_close(handle); } catch { }
        handle = IntPtr.Zero;
    }

    /// <summary>One transfer; the output cells, or null on failure.</summary>
    private ulong[]? Xfer(byte addr, int read, byte cmd, int protocol, ulong data, byte[]? block = null)
    {
        if (handle == IntPtr.Zero) return null;
        var input = new ulong[9];
        input[0] = addr; input[1] = (ulong)read; input[2] = cmd; input[3] = (ulong)protocol; input[4] = data;
        if (block != null)
            for (int i = 0; i < block.Length && i < 32; i++) input[5 + i / 8] |= (ulong)block[i] << (8 * (i % 8));
        var output = new ulong[5];
        try { return pawnio_execute(handle, "ioctl_smbus_xfer", input, (UIntPtr)input.Length, output, (UIntPtr)output.Length, out _) == 0 ? output : null; }
        catch { return null; }
    }

    public bool WriteQuick(byte addr) => Xfer(addr, WRITE, 0, QUICK, 0) != null;

    public bool WriteWord(byte addr, byte cmd, ushort v) => Xfer(addr, WRITE, cmd, WORD_DATA, v) != null;

    /// <summary>The byte read, or -1 on failure.</summary>
    public int ReadByte(byte addr, byte cmd)
    {
        var o = Xfer(addr, READ, cmd, BYTE_DATA, 0);
        return o == null ? -1 : (int)(o[0] & 0xFF);
    }

    public bool WriteByte(byte addr, byte cmd, byte v) => Xfer(addr, WRITE, cmd, BYTE_DATA, v) != null;

    /// <summary>An I2C block write of up to 32 bytes.</summary>
    public bool WriteBlock(byte addr, byte cmd, byte[] data)
        => data.Length <= 32 && Xfer(addr, WRITE, cmd, I2C_BLOCK_DATA, (ulong)data.Length, data) != null;
}
