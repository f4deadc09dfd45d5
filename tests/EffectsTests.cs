namespace PritaLix.Tests;

public class EffectsTests
{
    [Fact]
    public void FindMatchesLabelOrEnumNameIgnoringCase()
    {
        Assert.Equal(EffectKind.ColorCycle, Effects.Find("Color cycle")!.Kind);
        Assert.Equal(EffectKind.ColorCycle, Effects.Find("colorcycle")!.Kind);
        Assert.Equal(EffectKind.TwoColor, Effects.Find("Two-color flash")!.Kind);
        Assert.Null(Effects.Find("Disco"));
    }
}
