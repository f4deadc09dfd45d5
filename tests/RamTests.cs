/*
 * Starts the form on the emulated sticks and reads registers back through a second bus connection.
 * This checks the tiles, the colour written by an effect, switching a tile off and on, restoring
 * on close, and the install button when the module is missing.
 */
namespace PritaLix.Tests;

public class RamTests
{
    // The direct colour block of a stick, as (R, G, B) per LED from the stored R, B, G bytes.
    static List<Color> Block(MainForm.Stick s)
        => Enumerable.Range(0, s.Info.LedCount).Select(i => Color.FromArgb(
            Machine.Reg(s.Info.Address, (ushort)(0x8100 + i * 3)),
            Machine.Reg(s.Info.Address, (ushort)(0x8100 + i * 3 + 2)),
            Machine.Reg(s.Info.Address, (ushort)(0x8100 + i * 3 + 1)))).ToList();

    [Fact]
    public void StartShowsATilePerEneStick()
    {
        using var form = Machine.Start();
        // Four sticks are configured, but 0x72 gets no tile, which leaves three.
        Assert.Equal(new[] { "DIMM_LED-0102", "AUDA0-E6K5-0101", "AUMA-LED" }, form.Sticks.Select(s => s.Tile.Text));
        Assert.Equal(new[] { "0x71", "0x73", "0x74" }, form.Sticks.Select(s => s.Tile.Caption));
        // A name that is not ENE is skipped; a count outside 1..64 is taken as 8.
        Assert.Equal(new[] { 8, 10, 8 }, form.Sticks.Select(s => s.Tile.LedCount));
        Assert.Contains("0x72: 'TS5111' (not ENE)", Machine.Log(form));
        Assert.False(form.InstallButton.Visible);
    }

    [Fact]
    public void EffectTickSendsEachStickItsPlaceOnOneStrip()
    {
        using var form = Machine.Start();
        Machine.Find<Button>(form, "Rainbow wave").PerformClick();
        form.DriveSticks();
        Assert.Equal(EffectKind.RainbowWave, form.Effect.Kind);
        foreach (var s in form.Sticks)
        {
            // After driving, 0x8020 reads 1 on every stick, matching the direct=1 shown in the
            // log.
            Assert.Equal(1, Machine.Reg(s.Info.Address, 0x8020));
            Assert.All(Block(s), c => Assert.Equal(s.Sent.ToArgb(), c.ToArgb()));
            // The tile's preview of its first LED matches the colour sent to the stick.
            Assert.Equal(s.Sent, s.Tile.ColorAt!(0, s.Info.LedCount));
        }
        // Each stick sits at its own place on one shared strip, so the wave gives each of the
        // three a different colour.
        Assert.Equal(3, form.Sticks.Select(s => s.Sent).Distinct().Count());
        Assert.Contains("0x73: direct=1, mode=1", Machine.Log(form));
    }

    [Fact]
    public void SwitchingATileOffResetsItAndOnDrivesItAgain()
    {
        using var form = Machine.Start();
        var s = form.Sticks[0];
        form.DriveSticks();
        s.Tile.On = false;
        form.Toggle(s);
        // Switching off writes the same 5 and 0 that closing leaves behind.
        Assert.Equal(5, Machine.Reg(0x71, 0x8021));
        Assert.Equal(0, Machine.Reg(0x71, 0x8020));
        form.DriveSticks();
        // A switched-off stick is skipped by DriveSticks, so its registers keep those values.
        Assert.Equal(5, Machine.Reg(0x71, 0x8021));
        s.Tile.On = true;
        form.Toggle(s);
        form.DriveSticks();
        // Once the tile is on again, the next drive writes 1 to both registers.
        Assert.Equal(1, Machine.Reg(0x71, 0x8021));
        Assert.Equal(1, Machine.Reg(0x71, 0x8020));
    }

    [Fact]
    public void ClosingPutsEveryStickBackInItsRainbow()
    {
        var form = Machine.Start();
        form.DriveSticks();
        form.Close();
        foreach (byte addr in new byte[] { 0x71, 0x73, 0x74 })
        {
            // Only the three ENE addresses are checked, since 0x72 was never driven.
            Assert.Equal(5, Machine.Reg(addr, 0x8021));
            Assert.Equal(0, Machine.Reg(addr, 0x8020));
        }
    }

    [Fact]
    public void MissingDriverModuleShowsTheInstallButton()
    {
        File.Move(Machine.Module, Machine.Module + ".away");
        try
        {
            using var form = Machine.Start();
            // With the module missing, the install button is shown and no stick is opened.
            Assert.True(form.InstallButton.Visible);
            Assert.Empty(form.Sticks);
            Assert.Contains("not installed (SmbusI801.bin is missing", Machine.Log(form));
        }
        finally { File.Move(Machine.Module + ".away", Machine.Module); }
    }
}
