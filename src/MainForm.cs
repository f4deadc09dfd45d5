/*
 * The one window. It opens the SMBus and shows a tile per ENE RAM stick, or an install button when
 * the driver is missing; drives the chosen effect on the enabled sticks from a 30 Hz timer; lists
 * fans and temperatures once a second with controls to set or release them; watches the screen
 * for game events from a 20 Hz timer while game mode is on, flashing the sticks per event; and
 * lists the hardware found at start. Every part logs to the box at the bottom. Closing puts every
 * stick back in its own rainbow and releases the fans, the bus and the screen capture.
 */
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;

namespace PritaLix;

/// <summary>The main window that joins RAM lighting, effects, fans, game lighting and the hardware list.</summary>
internal sealed class MainForm : Form
{
    /// <summary>One RAM stick: what Discover found, its tile and the colour it was last sent.</summary>
    internal sealed class Stick
    {
        public EneRam.Found Info;
        public DeviceTile Tile = null!;
        public Color Sent = Color.Black;
        public bool Described;
        public string? LastError;
    }

    internal readonly List<Stick> Sticks = new();
    internal readonly Button InstallButton = new() { Text = "Install PawnIO SMBus driver", AutoSize = true, Visible = false };
    internal readonly ListView FanList = NewList("Sensor", "Value");
    internal readonly ListView HardwareList = NewList("Category", "Name", "Note");
    internal readonly NumericUpDown FanPercent = new() { Minimum = 0, Maximum = 100, Value = 50, Width = 60 };
    internal readonly TrackBar Speed = new() { Minimum = 1, Maximum = 10, Value = 5, Width = 180 };
    internal readonly CheckBox GameMode = new() { Text = "Game mode", AutoSize = true };
    internal readonly TrackBar Sensitivity = new() { Minimum = 1, Maximum = 10, Value = 5, Width = 180 };
    internal readonly PictureBox Preview = new() { Width = GameSense.W, Height = GameSense.H, BackColor = Color.Black, SizeMode = PictureBoxSizeMode.Zoom };
    internal readonly GameDetector Detector = new();
    internal Effects.Info Effect = Effects.All[0];
    internal Color PickedColor = Theme.Accent;

    internal readonly TextBox LogBox = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 150 };
    private readonly FlowLayoutPanel tilePanel = new() { Dock = DockStyle.Top, Height = 140, AutoScroll = true, Padding = new Padding(12) };
    private readonly Smbus bus = new();
    private readonly FanManager fans = new();
    private readonly GameSense sense = new();
    internal readonly ToolTip Tips = new();
    private readonly System.Windows.Forms.Timer effectTimer = new() { Interval = 33 };
    private readonly System.Windows.Forms.Timer fanTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer gameTimer = new() { Interval = 50 };
    private readonly DateTime started = DateTime.UtcNow;
    private EneRam? ram;
    private AudioMeterInformation? meter;
    private Button? colorButton;
    private bool gameIdle;
    private string? lastCaptureError, lastGame;
    private DateTime lastGameTick = DateTime.UtcNow, flashUntil;
    private Color flashColor;

    public MainForm()
    {
        Text = "PritaLix";
        Width = 1180; Height = 820;
        BackColor = Theme.Surface; ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9f);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(12) };
        for (int c = 0; c < 3; c++) body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        body.Controls.Add(EffectsPanel(), 0, 0);
        body.Controls.Add(FansAndGamePanel(), 1, 0);
        body.Controls.Add(Section("Hardware", HardwareList), 2, 0);
        LogBox.BackColor = Theme.Surface2; LogBox.ForeColor = Theme.Text;
        tilePanel.Controls.Add(InstallButton);
        Controls.Add(body);
        Controls.Add(tilePanel);
        Controls.Add(LogBox);

        InstallButton.Click += (_, _) => Install();
        effectTimer.Tick += (_, _) => DriveSticks();
        fanTimer.Tick += (_, _) => RefreshFans();
        gameTimer.Tick += (_, _) => GameTick();
        GameMode.CheckedChanged += (_, _) => { gameTimer.Enabled = GameMode.Checked; if (!GameMode.Checked) StopGame(); };
        Sensitivity.ValueChanged += (_, _) => Detector.Sensitivity = Sensitivity.Value;

        StartRam();
        try { OpenMeter(); }
        catch (Exception ex) { Log("Music: no audio level (" + ex.Message + ")."); }
        try { fans.Open(); } catch (Exception ex) { Log("Fans: " + ex.Message); }
        RefreshFans();
        foreach (var item in HardwareInventory.Scan())
            HardwareList.Items.Add(new ListViewItem(new[] { item.Category, item.Name, item.Note }));
        effectTimer.Start();
        fanTimer.Start();
    }

    /// <summary>Appends a line to the log box, from any thread.</summary>
    internal void Log(string line)
    {
        if (IsHandleCreated && InvokeRequired) { BeginInvoke(new Action(() => Log(line))); return; }
        LogBox.AppendText(DateTime.Now.ToString("HH:mm:ss  ") + line + Environment.NewLine);
    }

    // -------- RGB RAM --------

    /// <summary>Opens the bus and adds a tile per stick, or shows the install button.</summary>
    internal void StartRam()
    {
        if (!DriverSetup.EnsureInstalled(Log)) { InstallButton.Visible = true; return; }
        InstallButton.Visible = false;
        if (!bus.Open(out string why)) { Log("SMBus: " + why); return; }
        ram = new EneRam(bus);
        Log("Looking for RGB RAM...");
        foreach (var found in ram.Discover(Log))
        {
            var stick = new Stick { Info = found };
            stick.Tile = new DeviceTile { Text = found.Name, Caption = $"0x{found.Address:X2}", LedCount = found.LedCount, Glyph = "▤", ColorAt = (_, _) => stick.Sent };
            stick.Tile.Toggled += (_, _) => Toggle(stick);
            Sticks.Add(stick);
            tilePanel.Controls.Add(stick.Tile);
        }
        Log($"{Sticks.Count} RGB RAM stick(s) found.");
    }

    private void Install()
    {
        InstallButton.Enabled = false;
        new Thread(() =>
        {
            bool ok = DriverSetup.InstallNow(Log);
            BeginInvoke(new Action(() => { InstallButton.Enabled = true; if (ok) StartRam(); }));
        }) { IsBackground = true }.Start();
    }

    /// <summary>Off: stop driving the stick and reset it to its rainbow. On: the next tick drives it again.</summary>
    internal void Toggle(Stick s)
    {
        if (s.Tile.On || ram == null) return;
        string? err = ram.Reset(s.Info.Address);
        if (err != null) Log($"0x{s.Info.Address:X2}: reset failed at {err}.");
        s.Sent = Color.Black;
        s.Tile.Invalidate();
    }

    // -------- effects --------

    private Control EffectsPanel()
    {
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        foreach (var info in Effects.All)
        {
            var b = new Button { Text = info.Name, Width = 150, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Theme.Surface2 };
            Tips.SetToolTip(b, info.Tip);
            b.Click += (_, _) => Choose(Effects.Find(b.Text));
            flow.Controls.Add(b);
        }
        colorButton = new Button { Text = "Colour...", Width = 150, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = PickedColor };
        colorButton.Click += (_, _) =>
        {
            using var dlg = new ColorDialog { Color = PickedColor, FullOpen = true };
            if (dlg.ShowDialog(this) == DialogResult.OK) { PickedColor = dlg.Color; colorButton.BackColor = PickedColor; }
        };
        flow.Controls.Add(colorButton);
        flow.Controls.Add(new Label { Text = "Speed", AutoSize = true });
        flow.Controls.Add(Speed);
        Choose(Effect);
        return Section("Effects", flow);
    }

    private void Choose(Effects.Info? info)
    {
        if (info == null) return;
        Effect = info;
        if (colorButton != null) colorButton.Enabled = info.UsesColor;
        Log("Effect: " + info.Name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OpenMeter()
    {
        using var devices = new MMDeviceEnumerator();
        meter = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioMeterInformation;
    }

    /// <summary>One effect frame: each enabled stick k of K gets the colour of LED k of a K-LED strip.</summary>
    internal void DriveSticks()
    {
        if (ram == null) return;
        var on = Sticks.Where(s => s.Tile.On).ToList();
        double t = (DateTime.UtcNow - started).TotalSeconds, level = 0;
        if (Effect.Kind == EffectKind.Music && meter != null)
            try { level = meter.MasterPeakValue; } catch { }
        bool flashing = DateTime.UtcNow < flashUntil;
        for (int k = 0; k < on.Count; k++)
        {
            var s = on[k];
            var (r, g, b) = flashing ? (flashColor.R, flashColor.G, flashColor.B)
                : Effects.Led(Effect.Kind, t, k, on.Count, Speed.Value, PickedColor.R, PickedColor.G, PickedColor.B, level);
            string? err = ram.SetColor(s.Info.Address, s.Info.LedCount, r, g, b, full: false);
            if (err != s.LastError && err != null) Log($"0x{s.Info.Address:X2}: colour failed at {err}.");
            s.LastError = err;
            if (err == null) s.Sent = Color.FromArgb(r, g, b);
            if (err == null && !s.Described) { s.Described = true; Log($"0x{s.Info.Address:X2}: " + ram.Describe(s.Info.Address)); }
            s.Tile.Invalidate();
        }
    }

    // -------- fans --------

    private Control FansAndGamePanel()
    {
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        FanList.Dock = DockStyle.None; FanList.Width = 340; FanList.Height = 200;
        flow.Controls.Add(FanList);
        var setAll = new Button { Text = "Set all", AutoSize = true, FlatStyle = FlatStyle.Flat };
        setAll.Click += (_, _) => Log($"Fans: {(int)FanPercent.Value}% accepted by {fans.SetAll((float)FanPercent.Value)} control(s).");
        var auto = new Button { Text = "Auto", AutoSize = true, FlatStyle = FlatStyle.Flat };
        auto.Click += (_, _) => Log($"Fans: {fans.SetAuto()} control(s) back on automatic.");
        flow.Controls.Add(Row(new Label { Text = "Fan %", AutoSize = true }, FanPercent, setAll, auto));

        flow.Controls.Add(GameMode);
        flow.Controls.Add(Row(new Label { Text = "Sensitivity", AutoSize = true }, Sensitivity));
        var events = new FlowLayoutPanel { Width = 340, Height = 56 };
        foreach (GameEvent ev in Enum.GetValues(typeof(GameEvent)))
        {
            var box = new CheckBox { Text = ev.ToString(), AutoSize = true, Checked = (Detector.EventMask & (1 << (int)ev)) != 0 };
            box.CheckedChanged += (_, _) => Detector.EventMask = box.Checked ? Detector.EventMask | (1 << (int)ev) : Detector.EventMask & ~(1 << (int)ev);
            events.Controls.Add(box);
        }
        flow.Controls.Add(events);
        flow.Controls.Add(Preview);
        return Section("Fans and game lighting", flow);
    }

    /// <summary>Re-reads the sensors and lists every fan and temperature.</summary>
    internal void RefreshFans()
    {
        fans.Update();
        FanList.BeginUpdate();
        FanList.Items.Clear();
        foreach (var s in fans.Fans) FanList.Items.Add(new ListViewItem(new[] { s.Name, s.Value is float v ? $"{v:0} RPM" : "-" }));
        foreach (var s in fans.Temps) FanList.Items.Add(new ListViewItem(new[] { s.Name, s.Value is float v ? $"{v:0.0} °C" : "-" }));
        FanList.EndUpdate();
    }

    // -------- game lighting --------

    /// <summary>One game frame: capture, analyse and flash the sticks per event while a game is in front.</summary>
    internal void GameTick()
    {
        var now = DateTime.UtcNow;
        double dtMs = (now - lastGameTick).TotalMilliseconds;
        lastGameTick = now;
        string? game = GameSense.ForegroundGame();
        if (game == null) { StopGame(); return; }
        if (game != lastGame) Log("Game in front: " + game);
        lastGame = game;
        gameIdle = false;
        if (!sense.Capture())
        {
            if (sense.CaptureError != lastCaptureError) Log("Screen capture failed: " + sense.CaptureError);
            lastCaptureError = sense.CaptureError;
            return;
        }
        lastCaptureError = null;
        sense.Analyse();
        foreach (var ev in Detector.Update(sense, dtMs))
        {
            Log("Game event: " + ev);
            flashColor = EventColor(ev);
            flashUntil = now.AddMilliseconds(350);
        }
        var old = Preview.Image;
        Preview.Image = sense.CopyFrame();
        old?.Dispose();
    }

    private void StopGame()
    {
        if (gameIdle) return;
        gameIdle = true;
        lastGame = null;
        sense.Clear();
        Detector.Reset();
    }

    private static Color EventColor(GameEvent ev) => ev switch
    {
        GameEvent.Hit => Color.Red,
        GameEvent.LowHealth => Color.FromArgb(255, 40, 0),
        GameEvent.Kill => Color.Gold,
        GameEvent.Reload => Color.DeepSkyBlue,
        GameEvent.LowAmmo => Color.Orange,
        GameEvent.Death => Color.White,
        _ => Color.Lime,
    };

    // -------- exit --------

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        effectTimer.Stop(); fanTimer.Stop(); gameTimer.Stop();
        if (ram != null)
            foreach (var s in Sticks) ram.Reset(s.Info.Address);
        fans.Close();
        bus.Close();
        sense.Dispose();
        base.OnFormClosed(e);
    }

    // -------- layout helpers --------

    private static ListView NewList(params string[] columns)
    {
        var list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, BackColor = Theme.Surface2, ForeColor = Theme.Text };
        foreach (var c in columns) list.Columns.Add(c, c == "Name" || c == "Sensor" ? 200 : 110);
        return list;
    }

    private static Control Section(string title, Control content)
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        content.Dock = DockStyle.Fill;
        panel.Controls.Add(content);
        panel.Controls.Add(new Label { Text = title, Font = Theme.Section, Dock = DockStyle.Top, Height = 34 });
        return panel;
    }

    private static Control Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }
}
