/*
 * The kinds of lighting effect, in the order Effects.All lists them.
 */
namespace PritaLix;

/// <summary>One built-in effect; Effects.All pairs each with its label and tooltip.</summary>
internal enum EffectKind
{
    Breathing, ColorCycle, RainbowWave, Comet, FlashAndDash, Wave, GlowingYoyo, StarryNight,
    Strobe, Blink, Heartbeat, TwoColor, Police, Fire, Music,
}
