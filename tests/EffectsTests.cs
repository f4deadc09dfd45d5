/*
 * Checks the effect catalogue and the per-LED colour function. It covers lookup by label or by
 * enum name, the buttons and tooltips built from Effects.All, and the Music effect reading its
 * level from the file named by PRITALIX_AUDIO_LEVEL. It also covers the meter, breathing and
 * speed-clamping rules of Effects.Led. The audio test sets that variable before starting the form
 * and clears it in finally, so later tests start without it.
 */
namespace PritaLix.Tests;

public class EffectsTests
{
    [Fact]
    public void FindMatchesLabelOrEnumNameIgnoringCase()
    {
        Assert.Equal(EffectKind.ColorCycle, Effects.Find("Color cycle")!.Kind);
        Assert.Equal(EffectKind.ColorCycle, Effects.Find("colorcycle")!.Kind);
        Assert.Equal(EffectKind.TwoColor, Effects.Find("Two-color flash")!.Kind);
        // "Disco" matches neither a label nor an enum name, so Find returns null rather than a
        // default effect.
        Assert.Null(Effects.Find("Disco"));
    }

    [Fact]
    public void EffectButtonsChooseTheEffectAndMusicFollowsTheAudioLevel()
    {
        string level = Path.Combine(Machine.Folder(), "level");
        // The level file must exist before Start so the form can read it from the first tick.
        File.WriteAllText(level, "0.1");
        Environment.SetEnvironmentVariable("PRITALIX_AUDIO_LEVEL", level);
        try
        {
            using var form = Machine.Start();
            foreach (var info in Effects.All)
                Assert.Equal(info.Tip, form.Tips.GetToolTip(Machine.Find<Button>(form, info.Name)));
            var colour = Machine.Find<Button>(form, "Colour...");
            Machine.Find<Button>(form, "Police lights").PerformClick();
            // Police lights leaves the colour button disabled, and choosing Music enables it
            // again.
            Assert.False(colour.Enabled);
            Machine.Find<Button>(form, "Music").PerformClick();
            Assert.True(colour.Enabled);
            Assert.Equal(EffectKind.Music, form.Effect.Kind);
            Assert.DoesNotContain("no audio level", Machine.Log(form));
            // The three sticks are a meter: a low level lights only the first, green; a full one lights all.
            form.DriveSticks();
            // With a level of 0.1 spread over three sticks, only the first stick reaches its lit
            // share, so the other two stay black.
            Assert.Equal(new[] { Color.Lime.ToArgb(), Color.Black.ToArgb(), Color.Black.ToArgb() }, form.Sticks.Select(s => s.Sent.ToArgb()));
            File.WriteAllText(level, "1");
            form.DriveSticks();
            Assert.All(form.Sticks, s => Assert.NotEqual(Color.Black.ToArgb(), s.Sent.ToArgb()));
        }
        finally { Environment.SetEnvironmentVariable("PRITALIX_AUDIO_LEVEL", null); }
    }

    [Fact]
    public void LedRules()
    {
        // A long strip is a meter lit up to the level; one LED shows it as brightness, whitening above 0.8.
        var meter = Enumerable.Range(0, 10).Select(i => Effects.Led(EffectKind.Music, 0, i, 10, 5, 255, 0, 0, 0.45)).ToList();
        Assert.All(meter.Take(5), c => Assert.NotEqual(((byte)0, (byte)0, (byte)0), c));
        Assert.All(meter.Skip(5), c => Assert.Equal(((byte)0, (byte)0, (byte)0), c));
        // A level of 3.0 on a single red LED comes back as full red with green and blue at 127,
        // the whitened top of the scale.
        Assert.Equal(((byte)255, (byte)127, (byte)127), Effects.Led(EffectKind.Music, 0, 0, 1, 5, 255, 0, 0, 3.0));
        // Breathing never goes fully dark; speed is clamped to 1..10.
        Assert.Equal(((byte)7, (byte)0, (byte)0), Effects.Led(EffectKind.Breathing, 0, 0, 1, 5, 255, 0, 0));
        // A speed of -4 gives the same colour as speed 1, and 99 the same as 10, because Led
        // clamps speed before use.
        Assert.Equal(Effects.Led(EffectKind.ColorCycle, 3, 0, 1, 1, 0, 0, 0), Effects.Led(EffectKind.ColorCycle, 3, 0, 1, -4, 0, 0, 0));
        Assert.Equal(Effects.Led(EffectKind.ColorCycle, 3, 0, 1, 10, 0, 0, 0), Effects.Led(EffectKind.ColorCycle, 3, 0, 1, 99, 0, 0, 0));
    }
}
