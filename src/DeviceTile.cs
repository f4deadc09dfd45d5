/*
 * Draws one device tile and turns a click on its switch into a state change plus a Toggled event.
 * Painting gets every LED colour from the ColorAt callback, called with an LED index and the LED
 * count, so the preview moves only when the owner invalidates the tile. The mouse handlers share
 * the hover flag with OnPaint. The switch's hit area and its drawing both come from ToggleRect, so
 * moving one moves the other.
 */
namespace PritaLix;

/// <summary>
/// The ON/OFF tile for one device: a hardware glyph, the name, a live LED-strip preview in the device's
/// current colors, and its LED count.
/// </summary>
internal class DeviceTile : Control
{
    /// <summary>Whether the device is enabled. Toggle it with the switch on the tile.</summary>
    public bool On { get; set; } = true;
    /// <summary>Returns the color a pixel will show.</summary>
    public Func<int, int, Color>? ColorAt { get; set; }
    public string Glyph { get; set; } = "💡";
    public string Caption { get; set; } = "";
    public int LedCount { get; set; } = 1;
    public event EventHandler? Toggled;

    private bool hoverToggle;
    private const int StripMax = 48; // how many individual pixels to draw before drawing aggregate blocks

    public DeviceTile()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        Width = 250;
        Height = 118;
        Margin = new Padding(0, 0, 12, 12);
        BackColor = Color.Transparent;
        Font = Theme.BodyBold;
    }

    /// <summary>
    /// Worked out from the current Width on each use, so the switch follows the right edge on
    /// resize. At the default width of 250 it spans x 192 to 234.
    /// </summary>
    private Rectangle ToggleRect => new Rectangle(Width - 58, 14, 42, 22);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var h = ToggleRect.Contains(e.Location);
        // Repaint only when the hover state flips, not on every mouse move.
        if (h != hoverToggle)
        {
            hoverToggle = h;
            Cursor = h ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        hoverToggle = false; Cursor = Cursors.Default; Invalidate();
        base.OnMouseLeave(e);
    }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (ToggleRect.Contains(e.Location))
        {
            // On is flipped before Toggled fires, so handlers read the new state.
            On = !On;
            Invalidate();
            Toggled?.Invoke(this, EventArgs.Empty);
        }
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The control paints its own background in the parent's colour, because the corners
        // outside the rounded card are not filled otherwise.
        g.Clear(Theme.ParentBack(this));
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // The half-pixel inset and reduced size keep the antialiased border inside the control's
        // bounds.
        using (var p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12)) {
            using var bg = new SolidBrush(Theme.Surface2);
            g.FillPath(bg, p);
            using var border = new Pen(Theme.Border);
            g.DrawPath(border, p);
        }

        // hardware glyph with the device's dominant color behind it
        var domColor = On && ColorAt != null ? ColorAt(0, Math.Max(1, LedCount)) : Color.Black;
        var glyphRect = new Rectangle(14, 14, 40, 40);
        using (var p = Theme.Round(glyphRect, 10)) {
            // When on, the backdrop is tinted 35% toward the colour of LED 0, and Max(1, LedCount)
            // keeps the count passed to ColorAt at least 1. When off, the blend factor is 0 and
            // the backdrop is plain Surface.
            using var bg = new SolidBrush(Theme.Blend(Theme.Surface, domColor, On ? 0.35f : 0f));
            g.FillPath(bg, p);
        }
        TextRenderer.DrawText(g, Glyph, Theme.Section, glyphRect, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

        // labels
        int labelW = ToggleRect.Left - 34 - 6 - 64; // leave room for the toggle on the right
        // labelW leaves 64 px on the left for the glyph and stops 6 px short of the ON/OFF label,
        // drawn 34 px left of the switch: 192 − 104 gives 88 px of text, cut with an ellipsis beyond that.
        TextRenderer.DrawText(g, Text, Theme.BodyBold, new Rectangle(64, 14, labelW, 20), Theme.Text, TextFormatFlags.Top | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, Caption, Theme.Small, new Rectangle(64, 34, labelW, 18), Theme.Muted, TextFormatFlags.Top | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // on/off switch
        var tr = ToggleRect;
        using (var p = Theme.Round(tr, tr.Height / 2f)) {
            using var bg = new SolidBrush(On ? Theme.Accent : Theme.Blend(Theme.Surface, Theme.Border, hoverToggle ? 1f : 0.6f));
            g.FillPath(bg, p);
        }
        // On the 22 px switch the knob is 16 px, inset 3 px from the top and from the end that
        // matches the state.
        int knob = tr.Height - 6;
        int knobLeft = On ? tr.Right - knob - 3 : tr.Left + 3;
        using (var bg = new SolidBrush(Color.White)) g.FillEllipse(bg, knobLeft, tr.Top + 3, knob, knob);
        TextRenderer.DrawText(g, On ? "ON" : "OFF", Theme.Small, new Rectangle(tr.Left - 34, tr.Top, 30, tr.Height), On ? Theme.Text : Theme.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

        // LED strip: individual pixels up to StripMax, then aggregate blocks
        int n = Math.Max(1, LedCount);
        // A zero or negative LedCount is drawn as one LED, though the text at the bottom still
        // prints the raw count.
        int stripCount = Math.Min(StripMax, n);
        var stripRect = new Rectangle(14, Height - 40, Width - 28, 22);
        using (var p = Theme.Round(stripRect, 6)) {
            using var bg = new SolidBrush(Theme.Surface);
            g.FillPath(bg, p);
        }
        float gap = stripCount > 24 ? 1f : 3f;
        // Cells share the strip width left after stripCount + 1 gaps. On the default 222 px strip,
        // 8 LEDs with 3 px gaps give (222 − 27) / 8 ≈ 24.4 px cells, and 48 cells with 1 px gaps
        // give (222 − 49) / 48 ≈ 3.6 px.
        float cellW = (stripRect.Width - gap * (stripCount + 1)) / stripCount;
        for (int k = 0; k < stripCount; k++)
        {
            // When LEDs outnumber cells, each cell shows the first LED of its share: n = 120, k =
            // 47 gives 47 × 120 / 48 = 117. The long cast keeps k × n from overflowing int.
            int pixel = stripCount == n ? k : (int)((long)k * n / stripCount); // sample the LED each block covers
            var c = On && ColorAt != null ? ColorAt(pixel, n) : Color.Black;
            // near-black pixels get a dark fill so "off" still shows the strip rather than a blank gap
            using var p = Theme.Round(new RectangleF(stripRect.Left + gap + k * (cellW + gap), stripRect.Top + 3f, Math.Max(1f, cellW), stripRect.Height - 6f), Math.Min(3f, cellW / 2f));
            // A channel sum under 12 counts as dark.
            using var bg = new SolidBrush(c.R + c.G + c.B < 12 ? Theme.Blend(Theme.Surface, Color.Black, 0.4f) : c);
            g.FillPath(bg, p);
        }

        TextRenderer.DrawText(g, LedCount + (LedCount == 1 ? " LED" : " LEDs"), Theme.Small, new Rectangle(14, Height - 18, Width - 28, 16), Theme.Muted, TextFormatFlags.NoPrefix);
    }
}
