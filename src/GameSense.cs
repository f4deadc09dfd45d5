/*
 * Captures the primary screen reduced to 320x180 32-bit pixels, or takes a caller's bitmap, and
 * reduces that frame to 0..1 measurements over fixed regions. These are red at the border against
 * red in the central square, red in the reticle box, bright near-white pixels at top right, and
 * brightness, red and frame-to-frame change at bottom right. Capture fills the shared bits array,
 * then Analyse classifies it; AnalyseFrame does both from a bitmap. The ammo change compares
 * against luma kept from the previous classify, and Clear drops that history. Static helpers name
 * the foreground process or a recognised game window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PritaLix
{
    // Screen-driven game lighting. Watches pixels that are already rendered
    // on the desktop and measures the HUD's edge, reticle, feed and ammo areas.
    // The screen is reduced with one GDI StretchBlt into a DIB section, so one
    // block copy delivers the whole reduced frame as an ordinary managed int[].
    internal sealed class GameSense : IDisposable
    {
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hDc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hDc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hDc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool StretchBlt(IntPtr hdcDest, int x, int y, int width, int height, IntPtr hdcSrc, int srcX, int srcY, int srcW, int srcH, int rop);
        [DllImport("gdi32.dll")] static extern int SetStretchBltMode(IntPtr hDc, int mode);
        [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr hDc, ref BitmapInfo pbmi, uint usage, out IntPtr bits, IntPtr hSection, uint offset);

        [StructLayout(LayoutKind.Sequential)]
        struct BitmapInfo { public BitmapInfoHeader bmiHeader; public uint bmiColors; }

        [StructLayout(LayoutKind.Sequential)]
        struct BitmapInfoHeader
        {
            public uint biSize; public int biWidth, biHeight;
            public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage;
            public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;
        }

        /// <summary>
        /// bits holds one pixel per cell, row-major, so row y starts at index y*W; Capture,
        /// CopyFrame and Classify all rely on this layout.
        /// </summary>
        public const int W = 320, H = 180;
        readonly int[] bits = new int[W * H];
        /// <summary>
        /// Holds the luma of the previous classified frame, written only inside the ammo region and
        /// read only while havePrev is set.
        /// </summary>
        readonly byte[] prevLuma = new byte[W * H];

        Rectangle bounds;
        bool havePrev;
        /// <summary>
        /// These GDI objects live across captures: the memory DC, the DIB selected into it, the
        /// DIB's pixel pointer, and the object the DIB displaced, which ReleaseGdi restores.
        /// </summary>
        IntPtr memDc, dib, dibBits, oldObj;

        public double EdgeRed, InnerRed, Vignette, CenterRed;
        public double KillText, AmmoChange, AmmoRed, HudLevel;
        public double Luma;
        public bool Black;

        public Bitmap CopyFrame()
        {
            Bitmap b = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            BitmapData d = b.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            // Copies row by row because the bitmap's Stride can differ from W*4.
            try { for (int y = 0; y < H; y++) Marshal.Copy(bits, y * W, IntPtr.Add(d.Scan0, y * d.Stride), W); }
            finally { b.UnlockBits(d); }
            return b;
        }

        public bool Capture()
        {
            try
            {
                Rectangle sb = Screen.PrimaryScreen.Bounds;

                // The DIB is built on first use or when the primary screen's size changes;
                // otherwise the same objects serve every frame.
                if (memDc == IntPtr.Zero || bounds.Width != sb.Width || bounds.Height != sb.Height)
                {
                    ReleaseGdi();
                    memDc = CreateCompatibleDC(IntPtr.Zero);
                    BitmapInfo bmi = new BitmapInfo();
                    bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BitmapInfoHeader));
                    bmi.bmiHeader.biWidth = W;
                    bmi.bmiHeader.biHeight = -H;      // negative = top-down, matching System.Drawing
                    bmi.bmiHeader.biPlanes = 1;
                    bmi.bmiHeader.biBitCount = 32;
                    bmi.bmiHeader.biCompression = 0;  // BI_RGB
                    // dibBits receives the DIB's pixel memory, which StretchBlt writes and
                    // Marshal.Copy later reads.
                    dib = CreateDIBSection(memDc, ref bmi, 0, out dibBits, IntPtr.Zero, 0);
                    if (dib == IntPtr.Zero) { CaptureError = "could not create the capture buffer"; return false; }
                    // oldObj is kept so ReleaseGdi can reselect it before the DIB is deleted.
                    oldObj = SelectObject(memDc, dib);
                    bounds = sb;
                }

                IntPtr screen = GetDC(IntPtr.Zero);
                if (screen == IntPtr.Zero) { CaptureError = "GetDC failed"; return false; }
                bool ok;
                try
                {
                    SetStretchBltMode(memDc, 4);        // STRETCH_HALFTONE: area-averaged, so HUD pixels survive the 320x180 reduction
                    // Scales the whole primary screen into the DIB. A 1920x1080 screen, for
                    // example, is reduced by 6 in each direction.
                    ok = StretchBlt(memDc, 0, 0, W, H, screen, 0, 0, sb.Width, sb.Height, 0x00CC0020); // SRCCOPY
                }
                finally { ReleaseDC(IntPtr.Zero, screen); }
                if (!ok) { CaptureError = "StretchBlt failed"; return false; }

                // The rows copy straight into bits with no padding to skip, because a 32-bit row
                // is always 4-byte aligned.
                Marshal.Copy(dibBits, bits, 0, W * H);
                CaptureError = null;
                return true;
            }
            catch (Exception ex) { CaptureError = ex.Message; return false; }
        }

        /// <summary>
        /// Null after a successful Capture; otherwise it holds the reason for the last failure.
        /// </summary>
        public string CaptureError { get; private set; }

        public void Analyse() { Classify(); }

        // Analyses a supplied bitmap instead of a screen capture.
        public void AnalyseFrame(Bitmap src)
        {
            BitmapData d = null;
            try
            {
                // Reads only the top-left WxH of the source as premultiplied ARGB. A smaller
                // bitmap makes LockBits throw, and the method then returns without classifying.
                d = src.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                for (int y = 0; y < H; y++)
                    Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), bits, y * W, W);
            }
            catch { return; }
            finally { if (d != null) src.UnlockBits(d); }
            Classify();
        }

        void Classify()
        {
            // With W=320 and H=180 the centre is (160,90) and the reticle square spans x 64..256
            // and y 36..144.
            const int cx = W / 2, cy = H / 2;
            const int hx0 = cx - 96, hx1 = cx + 96, hy0 = cy - 54, hy1 = cy + 54;   // reticle square
            // The kill region is rows 0..61 at x >= 204, and the ammo region is rows 129..179 at x
            // >= 233.
            const int kill1 = 61;    // top-right feed - kill text sits here
            const int ammo0 = 129;   // bottom-right weapon/ammo block - fixed HUD anchor

            double sumEdgeRed = 0, sumEdgeW = 0, sumInnerRed = 0, sumInnerW = 0;
            int centerRed = 0, centerPx = 0, killBrightPx = 0, killPx = 0;
            int ammoBrightPx = 0, ammoBrightRed = 0, ammoPx = 0, ammoDelta = 0;
            long lumaSum = 0;

            for (int y = 0; y < H; y++)
            {
                int row = y * W;
                bool inKill = y <= kill1;
                bool inAmmo = y >= ammo0;
                for (int x = 0; x < W; x++)
                {
                    int c = bits[row + x];
                    // The int is read as little-endian BGRA, so bits 16..23 are red; alpha is
                    // ignored.
                    int r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
                    int mx = Math.Max(r, Math.Max(g, b));
                    int mn = Math.Min(r, Math.Min(g, b));
                    // Integer luma runs 0..255; pure red (255,0,0) gives 76.
                    int lum = (r * 299 + g * 587 + b * 114) / 1000;
                    lumaSum += lum;

                    if (lum > 12)
                    {
                        // Only a bright pixel can be "red" - a near-black one with
                        // r=7,g=11 would otherwise read as saturated.
                        double redRaw = Math.Max(0, r - ((g + b) / 2)) / 255.0;

                        // The frame's border counts as edge, the reticle square as
                        // interior; everything else is ignored here.
                        bool inInner = x >= hx0 && x <= hx1 && y >= hy0 && y <= hy1;
                        // The edge band is the top 23 rows, the bottom 23 rows (y > 156), the left
                        // 41 columns and the right 41 columns (x > 278).
                        bool inEdge = !inInner && (y < 23 || y > H - 24 || x < 41 || x > W - 42);
                        if (inEdge)
                        {
                            // A pixel with lum 35 gets weight 0.5, and any pixel from 70 up gets
                            // 1. EdgeRed later divides by the summed weights, so dark pixels count
                            // less without dragging the average to zero.
                            double weight = Math.Min(1, lum / 70.0); // near-black wallpaper damps the signal, not silences it
                            sumEdgeRed += redRaw * weight; sumEdgeW += weight;
                        }
                        else if (inInner)
                        {
                            sumInnerRed += redRaw; sumInnerW += 1;
                        }
                    }

                    // A bright red mark in the reticle's own square.
                    if (x >= cx - 12 && x <= cx + 12 && y >= cy - 9 && y <= cy + 9)
                    {
                        centerPx++;
                        // The centre box is 25x19 pixels around (160,90). A pixel counts as red
                        // there when r is above 130 and at least 55 above both other channels.
                        if (r > 130 && r - Math.Max(g, b) > 55) centerRed++;
                    }

                    // Kill text is bright and near-white.
                    bool killBright = lum > 185 && mx - mn < 45;
                    // The spread test (channel range under 45) rejects coloured text. The region
                    // is 62 rows by 116 columns, so killPx is the same every frame.
                    if (inKill && x >= 204) { killPx++; if (killBright) killBrightPx++; }

                    // Ammo block: brightness, bright red, and the change against
                    // the previous frame's luma.
                    if (inAmmo && x >= 233)
                    {
                        ammoPx++;
                        if (lum > 150) ammoBrightPx++;
                        if (r > 150 && r - Math.Max(g, b) > 70) ammoBrightRed++;
                        // Counts pixels whose luma moved by more than 28 since the last frame.
                        // prevLuma is overwritten either way, so the next frame compares against
                        // this one.
                        if (havePrev && Math.Abs(lum - prevLuma[row + x]) > 28) ammoDelta++;
                        prevLuma[row + x] = (byte)lum;
                    }
                }
            }
            // From the next frame on, ammo deltas are counted; Clear turns this off again.
            havePrev = true;

            EdgeRed = sumEdgeW > 0 ? sumEdgeRed / sumEdgeW : 0;
            InnerRed = sumInnerW > 0 ? sumInnerRed / sumInnerW : 0;
            // Vignette is border red beyond what the centre already shows. EdgeRed 0.3 with
            // InnerRed 0.2 gives 0.3-0.17 = 0.13, and an evenly red frame leaves only 15% of its
            // redness.
            Vignette = Math.Max(0, EdgeRed - InnerRed * 0.85);
            CenterRed = centerPx > 0 ? (double)centerRed / centerPx : 0;
            KillText = killPx > 0 ? (double)killBrightPx / killPx : 0;
            AmmoChange = ammoPx > 0 ? (double)ammoDelta / ammoPx : 0;
            AmmoRed = ammoPx > 0 ? (double)ammoBrightRed / ammoPx : 0;
            // Uses raw pixel counts rather than fractions: 90 bright pixels across the kill text
            // and the ammo block saturate it at 1.
            HudLevel = Math.Max(0, Math.Min(1, (killBrightPx + ammoBrightPx) / 90.0));
            Luma = lumaSum / (double)(W * H) / 255.0;
            // Black means an average luma under 2%, about 5 on the 0..255 scale.
            Black = Luma < 0.02;
        }

        public void Clear()
        {
            // Zeroes every output and drops the luma history, so the next classify reports no ammo
            // change.
            EdgeRed = InnerRed = Vignette = CenterRed = KillText = AmmoChange = AmmoRed = HudLevel = 0;
            Luma = 0; Black = false;
            havePrev = false;
        }

        // Process name of the window that has focus, as "name.exe".
        public static string ForegroundProcess()
        {
            try
            {
                IntPtr h = GetForegroundWindow();
                if (h == IntPtr.Zero) return null;
                int pid;
                GetWindowThreadProcessId(h, out pid);
                if (pid > 0)
                {
                    // Returns the lower-cased name plus ".exe"; any failure, such as a process
                    // that has already exited, gives null.
                    using (Process p = Process.GetProcessById(pid))
                        return (p.ProcessName ?? "").ToLowerInvariant() + ".exe";
                }
            }
            catch { }
            return null;
        }

        // Process names match exactly; the window title is only a fallback
        // substring check.
        static readonly string[] GameProcessHints =
        {
            "cod", "codhq", "codmw", "modernwarfare", "blackopscoldwar",
            "blackops4", "blackops6", "warzone", "callofduty", "bo6", "mw2", "mw3", "mwii", "mwiii", "iw8"
        };
        /// <summary>
        /// Compares the lower-cased process name with each hint, with or without ".exe", and on a
        /// match returns the name plus ".exe". Otherwise a title containing a fixed phrase returns
        /// the process name, or a fixed label when no name was read. Null means neither matched.
        /// </summary>
        public static string ForegroundGame()
        {
            try
            {
                IntPtr h = GetForegroundWindow();
                if (h == IntPtr.Zero) return null;
                int pid;
                GetWindowThreadProcessId(h, out pid);
                string p = "";
                if (pid > 0)
                {
                    try
                    {
                        using (Process pr = Process.GetProcessById(pid))
                            p = (pr.ProcessName ?? "").ToLowerInvariant();
                    }
                    catch { }
                }
                StringBuilder sb = new StringBuilder(256);
                // Titles longer than 255 characters are cut off, which only affects the title
                // substring check.
                GetWindowText(h, sb, sb.Capacity);
                string title = sb.ToString().ToLowerInvariant();
                foreach (string hint in GameProcessHints)
                {
                    if (string.Equals(p, hint, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p, hint + ".exe", StringComparison.OrdinalIgnoreCase)) return p + ".exe";
                }
                if (title.Contains("call of duty"))
                    return string.IsNullOrEmpty(p) ? "Call of Duty" : p + ".exe";
            }
            catch { }
            return null;
        }

        void ReleaseGdi()
        {
            try
            {
                // Reselects the original object first so the DIB is no longer selected when it is
                // deleted.
                if (memDc != IntPtr.Zero && oldObj != IntPtr.Zero) SelectObject(memDc, oldObj);
                if (dib != IntPtr.Zero) DeleteObject(dib);
                if (memDc != IntPtr.Zero) DeleteDC(memDc);
            }
            catch { }
            // Zeroing memDc makes the next Capture rebuild all GDI objects.
            memDc = dib = dibBits = oldObj = IntPtr.Zero;
        }

        public void Dispose() { ReleaseGdi(); }
    }
}
