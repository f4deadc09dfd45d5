/*
 * Computes the colour of each LED for a chosen effect as a pure function of time, LED position,
 * speed and base colour, plus an audio level for the music effect. All lists each effect with its
 * label, tooltip and whether it uses the picked colour, and Find maps a name back to its entry.
 * Led scales time by speed, normalises the position and then picks a per-effect formula. Most
 * effects only vary the brightness of the picked colour through Scale; the rest build colours with
 * Hsv or fixed values. Random-looking effects hash the LED index and time step instead of drawing
 * random numbers, so equal inputs always give equal colours.
 */
namespace PritaLix;

/// <summary>The built-in effects, and the per-LED colour math they use.</summary>
internal static class Effects
{
    // --- registry

    public static readonly Info[] All =
    {
        new() { Kind = EffectKind.Breathing,    Name = "Breathing",      Tip = "Your color slowly fades in and out",                                       UsesColor = true  },
        new() { Kind = EffectKind.ColorCycle,   Name = "Color cycle",    Tip = "Every light smoothly changes through all colors together",                 UsesColor = false },
        new() { Kind = EffectKind.RainbowWave,  Name = "Rainbow wave",   Tip = "A moving rainbow that flows along the LEDs",                                UsesColor = false },
        new() { Kind = EffectKind.Comet,        Name = "Comet",          Tip = "A bright dot of your color races along the LEDs with a fading tail",         UsesColor = true  },
        new() { Kind = EffectKind.FlashAndDash, Name = "Flash and dash", Tip = "Two quick flashes, then a streak of your color sweeps across",               UsesColor = true  },
        new() { Kind = EffectKind.Wave,         Name = "Wave",           Tip = "Waves of your color roll along the LEDs",                                    UsesColor = true  },
        new() { Kind = EffectKind.GlowingYoyo,  Name = "Glowing yo-yo",  Tip = "A glow of your color bounces back and forth",                                UsesColor = true  },
        new() { Kind = EffectKind.StarryNight,  Name = "Starry night",   Tip = "Random LEDs twinkle in your color like stars",                                UsesColor = true  },
        new() { Kind = EffectKind.Strobe,       Name = "Strobe",         Tip = "Fast bright flashes of your color",                                           UsesColor = true  },
        new() { Kind = EffectKind.Blink,        Name = "Blink",          Tip = "Your color blinks on and off",                                                UsesColor = true  },
        new() { Kind = EffectKind.Heartbeat,    Name = "Heartbeat",      Tip = "A double pulse of your color, like a heartbeat",                              UsesColor = true  },
        new() { Kind = EffectKind.TwoColor,     Name = "Two-color flash",Tip = "Your color and its opposite swap back and forth",                              UsesColor = true  },
        new() { Kind = EffectKind.Police,       Name = "Police lights",  Tip = "Red and blue emergency-light flashes",                                         UsesColor = false },
        new() { Kind = EffectKind.Fire,         Name = "Fire",           Tip = "Warm flickering flames",                                                       UsesColor = false },
        new() { Kind = EffectKind.Music,        Name = "Music",          Tip = "Lights pulse to whatever is playing on this PC (long strips become a level meter)", UsesColor = true  },
    };

    /// <summary>
    /// Matches either the label or the enum name, ignoring case, so "Color cycle" and "ColorCycle"
    /// find the same entry. Returns the first match, or null.
    /// </summary>
    public static Info? Find(string name)
    {
        foreach (var e in All)
            if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.Kind.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return e;
        return null;
    }

    public sealed class Info
    {
        public EffectKind Kind;
        /// <summary>Short label shown in the UI.</summary>
        public string Name;
        /// <summary>A one-line, plain description for hovering over the effect button.</summary>
        public string Tip;
        /// <summary>Whether this effect uses the picked colour (rainbow/police/fire/cycle ignore it).</summary>
        public bool UsesColor;
    }

    /// <summary>Speed range is 1..10 (10 = fastest).</summary>
    public static double SpeedFactor(int speed)
    {
        // 1..10: linear, speed 5 gives 1.25.
        return 0.25 * Math.Max(1, Math.Min(10, speed));
    }

    /// <summary>
    /// Colour of one LED at a given time. t is seconds. i is the LED's position (0..n-1), n is how many it has.
    /// level is 0..1, used by the music effect.
    /// Brightness works as a multiplier on the base colour, so black means off.
    /// </summary>
    public static (byte r, byte g, byte b) Led(EffectKind kind, double t, int i, int n, int speed, byte cr, byte cg, byte cb, double level = 0) 
    {
        // A count of zero or less is treated as one LED, so the divisions below stay finite.
        n = Math.Max(1, n);
        // f is time in speed-scaled units: speed is clamped to 1..10 and gives 0.25 per step, so
        // speed 4 runs at real time and speed 10 at 2.5×.
        double f = t * SpeedFactor(speed);
        // The last LED sits at (n − 1) / n and never reaches 1; a lone LED sits at 0.
        double pos = n <= 1 ? 0.0 : (double)i / n;

        switch (kind)
        {
            case EffectKind.Breathing:
            {
                // One breath takes 2 units of f. Squaring s keeps the light dim for longer, and
                // the 0.03 floor means it never goes fully black.
                double s = (1 - Math.Cos(Math.PI * f)) / 2; 
                return Scale(cr, cg, cb, 0.03 + 0.97 * s * s);
            }
            case EffectKind.Strobe:
            {
                // Four flashes per unit of f, each lit for the first 20% of its slot.
                bool on = Frac(f * 4.0) < 0.2;
                return on ? (cr, cg, cb) : ((byte)0, (byte)0, (byte)0);
            }
            case EffectKind.Blink:
            {
                bool on = Frac(f * 0.8) < 0.5;
                return on ? (cr, cg, cb) : ((byte)0, (byte)0, (byte)0);
            }
            case EffectKind.Heartbeat:
            {
                double st = Frac(f * 0.8);
                // Each beat has a full pulse over 0–0.14 followed by a second at 70% over
                // 0.22–0.36. Min caps the sum at 1.
                double b = Pulse(st, 0.00, 0.14) + 0.70 * Pulse(st, 0.22, 0.36);
                return Scale(cr, cg, cb, 0.04 + 0.96 * Math.Min(1.0, b));
            }
            case EffectKind.ColorCycle:
                // The hue moves 40 degrees per unit of f, so a full cycle takes 9 units.
                return Hsv(f * 40.0, 1.0, 1.0);
            case EffectKind.RainbowWave:
                // The spectrum spans the strip once. Subtracting f moves each hue toward higher
                // LED indices over time.
                return Hsv(360.0 * pos - f * 120.0, 1.0, 1.0);
            case EffectKind.Comet:
            {
                double head = Frac(f * 0.35);
                // The tail is at least 12% of the strip and at least three LEDs long: n = 8 gives
                // 3/8 = 0.375.
                double tail = Math.Max(0.12, 3.0 / n);
                // Adding 1 before Frac keeps the distance positive, so the tail wraps from LED 0
                // round to the far end. With n = 8, head 0.5 and LED 2 (pos 0.25): behind = 0.25,
                // k = 1 − 0.25/0.375 ≈ 0.33, and the brightness is about 0.11.
                double behind = Frac(head - pos + 1.0); // distance behind the head (going backwards along the strip)
                double k = behind < tail ? 1.0 - behind / tail : 0.0;
                return Scale(cr, cg, cb, k * k);
            }
            case EffectKind.StarryNight:
            {
                double z = f * 5.0;
                long cell = (long)Math.Floor(z);
                // Time is cut into steps of 0.2 units of f. In each step, LEDs whose hash of (LED,
                // step) exceeds 0.82 light up and fade linearly to the ambient level by the end of
                // the step.
                double appear = Hash(i, cell) > 0.82 ? 1.0 - Frac(z) : 0.0;
                return Scale(cr, cg, cb, 0.06 + 0.94 * appear);  // stars over a faint ambient glow
            }
            case EffectKind.TwoColor:
            {
                bool firstHalf = Frac(f * 0.8) < 0.5;
                bool evenLed = i % 2 == 0;
                // Even and odd LEDs show opposite colours and swap every half cycle. The second
                // colour is the per-channel inverse, so (255, 0, 0) pairs with (0, 255, 255).
                bool usePrimary = firstHalf == evenLed;
                return usePrimary ? (cr, cg, cb) : ((byte)(255 - cr), (byte)(255 - cg), (byte)(255 - cb));
            }
            case EffectKind.Police:
            {
                double ph = Frac(f * 0.8);
                bool left = ph < 0.5;
                bool flash = Frac(ph * 2.0 * 3.0) < 0.5;
                // The first half of each cycle lights the lower half of the strip red and the
                // second half lights the upper half blue, each flashing three times. A single LED
                // shows both. With n = 8, LEDs 0–3 are red and LEDs 4–7 are blue.
                bool lit = n <= 1 || (i < n / 2 ? left : !left);
                if (!lit || !flash) return (0, 0, 0);
                return left ? ((byte)255, (byte)0, (byte)0) : ((byte)0, (byte)40, (byte)255);
            }
            case EffectKind.FlashAndDash:
            {
                double ph = Frac(f * 0.5);
                // A cycle lasts 2 units of f: flashes at 0–0.05 and 0.10–0.15, dark until 0.30,
                // the dash from 0.30 to 0.85, then dark again.
                bool flash = ph < 0.05 || (ph >= 0.10 && ph < 0.15);
                if (flash) return (cr, cg, cb);
                if (ph < 0.30 || ph > 0.85) return (0, 0, 0);
                if (n <= 1) return Scale(cr, cg, cb, Pulse(ph, 0.30, 0.85));
                // The dash front runs from 0 to 1.2, so its 0.2-wide fading tail leaves the end of
                // the strip before the phase ends.
                double dash = (ph - 0.30) / 0.55 * 1.2;
                double d = dash - pos;
                double head = d >= 0 && d < 0.2 ? 1.0 - d / 0.2 : 0.0;
                return Scale(cr, cg, cb, head);
            }
            case EffectKind.Wave:
            {
                // Two wavelengths fit across the strip, and squaring narrows the bright crests.
                double w = 0.5 + 0.5 * Math.Sin(2.0 * Math.PI * (pos * 2.0 - f * 0.6));
                return Scale(cr, cg, cb, 0.04 + 0.96 * (w * w));
            }
            case EffectKind.GlowingYoyo:
            {
                // tri is a triangle wave going 0 → 1 → 0 every 1/0.3 units of f, and it marks the
                // glow's centre. LEDs within 0.18 of the centre light up, falling off with the
                // square of their distance.
                double tri = 1.0 - Math.Abs(Frac(f * 0.3) * 2.0 - 1.0);
                if (n <= 1) return Scale(cr, cg, cb, 0.05 + 0.95 * tri);
                double d = Math.Abs(pos - tri);
                double g = Math.Max(0.0, 1.0 - d / 0.18);
                return Scale(cr, cg, cb, 0.03 + 0.97 * (g * g));
            }
            case EffectKind.Music:
            {
                level = Math.Max(0, Math.Min(1, level));
                // One or two LEDs show the level as brightness. Above level 0.8 they also whiten,
                // reaching halfway to white at level 1 (k = 0.5).
                if (n <= 2)
                {
                    var (br, bg, bb) = Scale(cr, cg, cb, 0.05 + 0.95 * level);
                    double k = Math.Max(0.0, level - 0.8) / 0.2 * 0.5;
                    return ((byte)(br + (255 - br) * k), (byte)(bg + (255 - bg) * k), (byte)(bb + (255 - bb) * k));
                }
                // Longer strips act as a meter: LEDs with pos up to the level are lit, with hue
                // running from green at LED 0 to red at the end. For example, n = 10 and level
                // 0.45 light LEDs 0–4.
                if (pos > level) return (0, 0, 0);
                return Hsv(120.0 - 120.0 * pos, 1.0, 1.0);
            }
            case EffectKind.Fire:
            {
                // Two layers of noise with different scales and speeds are mixed 65/35, then
                // stretched by 1.15 and clamped to 0..1.
                double v = Noise(i * 0.7, f * 6.0) * 0.65 + Noise(i * 2.3 + 50.0, f * 13.0) * 0.35;
                v = Math.Max(0, Math.Min(1, v * 1.15));
                double dim = 0.35 + 0.65 * v;
                // Red follows the dimming alone, green rises toward yellow as v grows, and blue
                // appears only in flickers above 0.92. The dimming never drops below 35%.
                byte R = (byte)(255.0 * dim);
                byte G = (byte)((30.0 + 140.0 * v * v) * dim);
                byte B = (byte)(v > 0.92 ? 40.0 * dim : 0.0);
                return (R, G, B);
            }
            default:
                // A kind without its own case shows the picked colour unchanged.
                return (cr, cg, cb);
        }
    }
    /// <summary>
    /// Returns a value in [0, 1) for negative input too: Frac(−0.25) = 0.75.
    /// </summary>
    private static double Frac(double x) => x - Math.Floor(x);

    private static double Pulse(double p, double a, double b) // sine bump, only inside a window
    {
        // A half-sine rising from 0 to 1 and back to 0 across [a, b], and 0 outside it.
        if (p < a || p > b) return 0.0;
        return Math.Sin(Math.PI * (p - a) / (b - a));
    }

    private static (byte, byte, byte) Scale(byte r, byte g, byte b, double v)
    {
        // Clamping v first keeps each product within 0..255, so the byte casts cannot wrap.
        v = Math.Max(0.0, Math.Min(1.0, v));
        return ((byte)(r * v), (byte)(g * v), (byte)(b * v));
    }
    // I use these to make the starry and fire effects while avoiding RNG
    private static double Hash(long a, long b)
    {
        // Mixes two integers into a double in [0, 1), always giving the same value for the same
        // pair. unchecked lets the multiplications wrap instead of throwing in a checked build.
        unchecked {
            long h = a * 73856093L ^ b * 19349663L ^ (long)0x9E3779B97F4A7C15;
            ulong u = (ulong)h;
            u = (u ^ (u >> 33)) * 0xff51afd7ed558ccdUL;
            u = (u ^ (u >> 33)) * 0xc4ceb9fe1a85ec53UL;
            u ^= u >> 33;
            // The top 53 bits fit a double's mantissa exactly, so dividing by 2^53 gives a value
            // below 1.
            return (u >> 11) / (double)(1UL << 53);     // [0,1)
        }
    }

    private static double Noise(double pos, double time)
    {
        // pos is quantised into cells of 0.1 and time into whole steps. The hash values of two
        // consecutive steps are blended with a smoothstep, so the value changes smoothly over
        // time. For Fire, i × 0.7 puts each LED in a different cell.
        long ti = (long)Math.Floor(time);
        double tf = time - ti;
        tf = tf * tf * (3.0 - 2.0 * tf);                     // smoothstep along time
        long pc = (long)Math.Floor(pos * 10.0);
        double a = Hash(pc, ti), b = Hash(pc, ti + 1);
        return a + (b - a) * tf;
    }

    private static (byte r, byte g, byte b) Hsv(double h, double s, double v)
    {
        // Folds any hue into [0, 360): −30 becomes 330.
        h = ((h % 360) + 360) % 360;
        double c = v * s, x = c * (1 - Math.Abs((h / 60.0) % 2 - 1)), m = v - c;
        double r, g, b;
        // c is the chroma, x the middle component and m the lift added to every channel. h = 90
        // gives r = 0.5, g = 1, b = 0, which rounds to (128, 255, 0).
        if (h < 60) { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }
        return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}
