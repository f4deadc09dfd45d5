/*
 * Drives ENE RAM LED controllers through register-indexed SMBus transfers. Each access first
 * writes the byte-swapped 16-bit register index with command 0x00, then reads a byte with 0x81,
 * writes a byte with 0x01 or writes a block with 0x03. Discover probes a fixed address list, keeps
 * devices whose name register holds an LED-style name and reads their LED count. SetColor and
 * Reset share modeSet, which lets repeated live updates skip mode setup until Reset clears the
 * bank. Failed transfers are retried up to three times with 2 ms sleeps.
 */
namespace PritaLix;

/// <summary>
/// Talks to an ENE SMBus RAM LED controller over an already-open Smbus. Doesn't open, close, or
/// re-map the bus.
/// </summary>
internal sealed class EneRam
{
    /// <summary>
    /// The bus must already be open before any call.
    /// </summary>
    private readonly Smbus bus;
    // ENE register addresses and mode numbers
    private const ushort REG_DEVNAME = 0x1000;
    private const ushort REG_CONFIG  = 0x1C00;   // LED count lives at REG_CONFIG + 2
    private const ushort REG_LEDCOUNT = REG_CONFIG + 2;
    private const ushort REG_DIRECT  = 0x8020;   // direct mode on/off
    private const ushort REG_MODE    = 0x8021;   // current mode
    private const byte MODE_STATIC    = 0x01;    // use the color block below as-is
    private const ushort REG_COLORS_EFFECT = 0x8160; // effect color block
    private const ushort REG_APPLY   = 0x80A0;   // write 1 here to make mode/colors active
    private const ushort REG_COLORS  = 0x8100;   // color block: 3 bytes per LED (R,B,G), in LED order
    // SMBus transfers can occasionally fail to ack — retry a few times before giving up
    private const int CHUNK = 15, TRIES = 3;
    private const byte MODE_RAINBOW = 0x05;
    // Remembers which banks are already set up, so a re-apply only rewrites the color block
    private readonly HashSet<byte> modeSet = new();

    public EneRam(Smbus b) { bus = b; }

    // -------- helpers --------

    // Registers are written and read back byte-swapped — hardware quirk, do not "correct" this
    private static ushort Swap(ushort r) => (ushort)(((r << 8) & 0xFF00) | ((r >> 8) & 0xFF));
    /// <summary>
    /// Runs op up to TRIES times, sleeping 2 ms after each failure, and returns true on the first
    /// success.
    /// </summary>
    private static bool Retry(Func<bool> op) // some registers briefly refuse right after a mode change, so retry
    {
        for (int i = 0; i < TRIES; i++) { if (op()) return true; Thread.Sleep(2); }
        return false;
    }

    /// <summary>
    /// Returns the byte read, or -1 after all attempts fail. The index write and the read must both
    /// succeed within the same attempt.
    /// </summary>
    public int ReadReg(byte addr, ushort reg) // -1 on failure
    {
        for (int i = 0; i < TRIES; i++)
        {
            // The register index goes out byte-swapped: 0x8021 is sent as 0x2180.
            if (bus.WriteWord(addr, 0x00, Swap(reg)))
            {
                int v = bus.ReadByte(addr, 0x81);
                if (v >= 0) return v;
            }
            Thread.Sleep(2);
        }
        return -1;
    }

    private bool WriteReg(byte addr, ushort reg, byte val)
        => Retry(() => bus.WriteWord(addr, 0x00, Swap(reg)) && bus.WriteByte(addr, 0x01, val));

    private bool WriteBlk(byte addr, ushort reg, byte[] data, int offset, int count)
    {
        // The slice is copied once, because WriteBlock takes a whole array, and every retry reuses
        // it.
        var chunk = new byte[count];
        Array.Copy(data, offset, chunk, 0, count);
        return Retry(() => bus.WriteWord(addr, 0x00, Swap(reg)) && bus.WriteBlock(addr, 0x03, chunk));
    }

    private string ReadName(byte addr)
    {
        // Reads up to 16 printable characters and stops at the first byte that isn't one
        var sb = new System.Text.StringBuilder();
        // Each name character costs one indexed read, so a full 16-character name takes 16 reads.
        for (ushort i = 0; i < 16; i++)
        {
            int b = ReadReg(addr, (ushort)(REG_DEVNAME + i));
            if (b < 32 || b > 126) break; // 0, -1 (read error) or junk — end of the name either way
            sb.Append((char)b);
        }
        return sb.ToString();
    }

    // -------- public --------

    public struct Found { public byte Address; public string Name; public int LedCount; }

    public List<Found> Discover(Action<string>? log)
    {
        var found = new List<Found>();
        foreach (byte addr in Addrs)
        {
            // Each address gets its own try, so an exception from one device is logged and the
            // scan moves on.
            try
            {
                // The quick write acts as a presence probe, so silent addresses are skipped before
                // any register read.
                if (!bus.WriteQuick(addr)) continue;          // nobody answers here
                string name = ReadName(addr);
                if (string.IsNullOrEmpty(name)) continue;

                // The Contains("LED") test already covers the DIMM_LED and LED- prefixes; only
                // AUMA and AUDA names add matches beyond it.
                bool isEne = name.StartsWith("DIMM_LED") || name.StartsWith("AUMA") || name.StartsWith("AUDA")
                          || name.StartsWith("LED-") || name.Contains("LED");
                if (!isEne) { log?.Invoke($"   0x{addr:X2}: '{name}' (not ENE)"); continue; }

                int count = ReadReg(addr, REG_LEDCOUNT);
                // Counts outside 1..64, including -1 from a failed read, fall back to 8 LEDs.
                if (count <= 0 || count > 64) { log?.Invoke($"   0x{addr:X2}: LED count read back as {count}; assuming 8."); count = 8; }

                found.Add(new Found { Address = addr, Name = name, LedCount = count });
                log?.Invoke($"   0x{addr:X2}: ENE RAM '{name}', {count} LEDs  <-- RGB memory" + (addr == 0x77 ? "  (default address: never remapped; if two sticks share it they will show the same color)" : ""));
            }
            catch (Exception ex) { log?.Invoke($"   0x{addr:X2}: error {ex.Message}"); }
        }
        return found;
    }

    /// <summary>Apply one colour to all of a bank's LEDs. If full is false, the bank must have been set
    /// up already and only the colours are rewritten — for playing live effects.</summary>
    public string? SetColor(byte addr, int ledCount, byte r, byte g, byte b, bool full = true)
    {
        // Each LED takes three bytes in R, B, G order. For example, 8 LEDs make a 24-byte block,
        // written as chunks of 15 and 9 bytes at the base register and base + 15. A count of zero
        // gives an empty array, so the block writes do nothing.
        var colors = new byte[ledCount * 3];
        for (int i = 0; i < ledCount; i++)      // byte order is R, B, G
        {
            colors[i * 3 + 0] = r;
            colors[i * 3 + 1] = b;
            colors[i * 3 + 2] = g;
        }
        string? f;
        // Fast path for live effects: only the direct colour block is rewritten, and only for a
        // bank whose full setup succeeded since its last Reset. Otherwise the full setup runs even when
        // full is false.
        if (!full && modeSet.Contains(addr))
            return WriteBank(addr, REG_COLORS, colors, "color block");
        if (!WriteReg(addr, REG_MODE, MODE_STATIC)) return "mode register";

        // Effect colour block first, then direct mode, then the direct colour block.
        f = WriteBank(addr, REG_COLORS_EFFECT, colors, "effect color block");
        if (f != null) return f;
        if (!WriteReg(addr, REG_DIRECT, 0x01)) return "direct-mode register";
        f = WriteBank(addr, REG_COLORS, colors, "color block");
        if (f != null) return f;
        // Returns null on success, or the name of the first step that failed.
        if (!WriteReg(addr, REG_APPLY, 0x01)) return "apply register"; // make mode, colors and effect all take effect
        // The bank is recorded only once every setup write has succeeded, so a failed setup runs again.
        modeSet.Add(addr);
        return null;
    }

    private string? WriteBank(byte addr, ushort reg, byte[] colors, string what)
    {
        // Each chunk goes to reg + pos, so consecutive chunks land on consecutive registers. On
        // failure the message names the byte range, for example "color block (bytes 15-23)".
        for (int pos = 0; pos < colors.Length; pos += CHUNK)
        {
            int count = Math.Min(CHUNK, colors.Length - pos);
            if (!WriteBlk(addr, (ushort)(reg + pos), colors, pos, count))
                return $"{what} (bytes {pos}-{pos + count - 1})";
        }
        return null;
    }

    /// <summary>One raw register write, optionally followed by the apply register.</summary>
    public bool WriteRegister(byte addr, ushort reg, byte val, bool apply = true)
        => WriteReg(addr, reg, val) && (!apply || WriteReg(addr, REG_APPLY, 0x01));

    /// <summary>Write the apply register so buffered mode/colours take effect now.</summary>
    public bool Apply(byte addr) => WriteReg(addr, REG_APPLY, 0x01);

    /// <summary>Leave direct mode and put the bank back in its rainbow mode.</summary>
    public string? Reset(byte addr)
    {
        // The bank is forgotten first, so the next SetColor runs the full setup even with full
        // false, whether or not the writes below succeed.
        modeSet.Remove(addr);
        if (!WriteReg(addr, REG_DIRECT, 0x00)) return "direct-mode register";
        if (!WriteReg(addr, REG_MODE, MODE_RAINBOW))   return "mode register";
        if (!WriteReg(addr, REG_APPLY, 0x01))  return "apply register";
        return null;
    }

    /// <summary>
    /// Reads back the direct flag, the mode, the two registers after apply and the first LED of
    /// both colour blocks. Each value is -1 if its read failed.
    /// </summary>
    public string Describe(byte addr) // one line of diagnostic output for the log
    {
        int direct = ReadReg(addr, REG_DIRECT);
        int mode   = ReadReg(addr, REG_MODE);
        int setA   = ReadReg(addr, (ushort)(REG_APPLY + 1));
        int setB   = ReadReg(addr, (ushort)(REG_APPLY + 2));
        int devA   = ReadReg(addr, REG_COLORS);      // LED #1 R/B/G
        int devB   = ReadReg(addr, (ushort)(REG_COLORS + 1));
        int devC   = ReadReg(addr, (ushort)(REG_COLORS + 2));
        int effA   = ReadReg(addr, REG_COLORS_EFFECT); // LED #1 R/B/G
        int effB   = ReadReg(addr, (ushort)(REG_COLORS_EFFECT + 1));
        int effC   = ReadReg(addr, (ushort)(REG_COLORS_EFFECT + 2));
        // The colour bytes are printed in R, G, B order by swapping the stored second and third
        // bytes.
        return $"direct={direct}, mode={mode}, LED setup(0x80A1/2)={setA}/{setB}, LED1 direct {devA},{devC},{devB} / effect {effA},{effC},{effB}";
    }

    // Addresses probed for ENE controllers
    private static readonly byte[] Addrs = { 0x39, 0x3A, 0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x4F, 0x66, 0x67, 0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77 };
}
