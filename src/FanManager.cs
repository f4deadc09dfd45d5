/*
 * Opens a LibreHardwareMonitor Computer over motherboard, controller, CPU and GPU hardware, reads
 * it once, and sorts every sensor it finds into the public fan, control and temperature lists.
 * Update re-reads sensor values through a visitor that recurses into sub-hardware, but only Open
 * rebuilds the lists. SetAll and SetAuto act on the Controls list, so Open must run first or they
 * change nothing. Close hands the controls back to default before closing the Computer.
 */
using LibreHardwareMonitor.Hardware;
// Computer, IHardware, ISensor, SensorType, IVisitor
using System;
using System.Collections.Generic;

namespace PritaLix
{
    // Fan monitoring and control.
    //
    // Control goes through LibreHardwareMonitorLib.
    public class FanManager
    {
        /// <summary>
        /// Rescan fills these lists, and the sensor objects held here are the ones whose readings
        /// later Update calls refresh.
        /// </summary>
        public readonly List<ISensor> Fans = new List<ISensor>();
        public readonly List<ISensor> Controls = new List<ISensor>();
        public readonly List<ISensor> Temps = new List<ISensor>();

        Computer computer;
        readonly UpdateVisitor visitor = new UpdateVisitor();

        public void Open()
        {
            computer = new Computer
            {
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
                IsCpuEnabled = true,
                IsGpuEnabled = true,
            };
            computer.Open();
            // Reads the hardware once so the sensors exist and carry values before they are
            // sorted.
            computer.Accept(visitor);
            Rescan();
        }

        void Rescan()
        {
            Fans.Clear();
            Controls.Clear();
            Temps.Clear();
            foreach (IHardware hw in computer.Hardware)
                Collect(hw);
        }

        void Collect(IHardware hw)
        {
            foreach (ISensor s in hw.Sensors)
            {
                if (s.SensorType == SensorType.Fan) Fans.Add(s);
                else if (s.SensorType == SensorType.Control) Controls.Add(s);
                else if (s.SensorType == SensorType.Temperature) Temps.Add(s);
            }
            // Recursion puts sensors that sit on sub-hardware into the same flat lists as those on
            // the top-level device.
            foreach (IHardware sub in hw.SubHardware) Collect(sub);
        }

        public void Update()
        {
            // Does nothing before Open, and swallows read failures so a polling caller keeps
            // running.
            try { computer?.Accept(visitor); }
            catch { }
        }

        public int SetAll(float pct)
        {
            // Clamps to 0..100, so 130 becomes 100 and -5 becomes 0.
            float v = Math.Max(0, Math.Min(100, pct));
            int n = 0;
            foreach (ISensor s in Controls)
            {
                try
                {
                    if (s.Control != null) { s.Control.SetSoftware(v); n++; }
                }
                catch { }
            }
            // Counts only the controls that accepted the value; a sensor with no control, or one
            // that throws, is skipped.
            return n;
        }

        public int SetAuto()
        {
            int n = 0;
            foreach (ISensor s in Controls)
            {
                try { if (s.Control != null) { s.Control.SetDefault(); n++; } }
                catch { }
            }
            // Same count rule as SetAll, for controls returned to their default mode.
            return n;
        }

        // Hand the fans back to their default control before releasing.
        public void Close()
        {
            // Each step is guarded separately so a failure while restoring the fans still lets the
            // Computer close.
            try { SetAuto(); } catch { }
            try { computer?.Close(); } catch { }
        }

        class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer c) { c.Traverse(this); }
            public void VisitHardware(IHardware h)
            {
                h.Update();
                // Recurses so chips nested under a board are updated too.
                foreach (IHardware sub in h.SubHardware) sub.Accept(this);
            }
            public void VisitSensor(ISensor s) { }
            public void VisitParameter(IParameter p) { }
        }
    }
}
