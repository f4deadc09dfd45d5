// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which NuGet does not serve
// here. Only the members PritaLix calls. Each Linux hwmon folder (root /sys/class/hwmon, or the
// folder named by PRITALIX_HWMON) is one hardware: fan*_input gives Fan sensors (RPM),
// temp*_input Temperature sensors (°C), pwm* Control sensors (%) whose control writes
// pwm*_enable and pwm* there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType { Temperature, Fan, Control }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IParameter { }

    public interface IComputer
    {
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface IControl
    {
        void SetSoftware(float value);
        void SetDefault();
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
        IControl Control { get; }
    }

    public class Computer : IComputer
    {
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

        public void Open()
        {
            var list = new List<IHardware>();
            string root = Environment.GetEnvironmentVariable("PRITALIX_HWMON") ?? "/sys/class/hwmon";
            if ((IsMotherboardEnabled || IsControllerEnabled || IsCpuEnabled || IsGpuEnabled) && Directory.Exists(root))
                foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
                    list.Add(new HwmonHardware(dir));
            Hardware = list;
        }

        public void Close() { Hardware = new List<IHardware>(); }

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware h in Hardware) h.Accept(visitor);
        }
    }

    internal sealed class HwmonHardware : IHardware
    {
        private readonly List<HwmonSensor> sensors = new List<HwmonSensor>();

        public HwmonHardware(string dir)
        {
            string chip = Read(Path.Combine(dir, "name")) ?? Path.GetFileName(dir);
            foreach (string f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                string n = Path.GetFileName(f);
                Match m = Regex.Match(n, @"^(fan|temp)(\d+)_input$|^pwm(\d+)$");
                if (!m.Success) continue;
                if (m.Groups[3].Success)
                    sensors.Add(new HwmonSensor(SensorType.Control, chip + " pwm" + m.Groups[3].Value, f, 100f / 255f, new PwmControl(f)));
                else
                {
                    string label = Read(Path.Combine(dir, m.Groups[1].Value + m.Groups[2].Value + "_label")) ?? m.Groups[1].Value + m.Groups[2].Value;
                    bool fan = m.Groups[1].Value == "fan";
                    sensors.Add(new HwmonSensor(fan ? SensorType.Fan : SensorType.Temperature, chip + " " + label, f, fan ? 1f : 0.001f, null));
                }
            }
        }

        public ISensor[] Sensors => sensors.ToArray<ISensor>();
        public IHardware[] SubHardware => new IHardware[0];
        public void Update() { foreach (HwmonSensor s in sensors) s.Read(); }
        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        internal static string Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch { return null; }
        }
    }

    internal sealed class HwmonSensor : ISensor
    {
        private readonly string file;
        private readonly float scale;

        public HwmonSensor(SensorType type, string name, string file, float scale, IControl control)
        {
            SensorType = type; Name = name; this.file = file; this.scale = scale; Control = control;
            Read();
        }

        public SensorType SensorType { get; }
        public string Name { get; }
        public float? Value { get; private set; }
        public IControl Control { get; }

        public void Read()
        {
            Value = float.TryParse(HwmonHardware.Read(file), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v * scale : (float?)null;
        }
    }

    internal sealed class PwmControl : IControl
    {
        private readonly string pwm;
        private readonly string original;

        public PwmControl(string pwm)
        {
            this.pwm = pwm;
            original = HwmonHardware.Read(pwm + "_enable") ?? "2";
        }

        public void SetSoftware(float value)
        {
            File.WriteAllText(pwm + "_enable", "1");
            File.WriteAllText(pwm, ((int)Math.Round(Math.Max(0, Math.Min(100, value)) * 2.55)).ToString(CultureInfo.InvariantCulture));
        }

        public void SetDefault() => File.WriteAllText(pwm + "_enable", original == "1" ? "2" : original);
    }
}
