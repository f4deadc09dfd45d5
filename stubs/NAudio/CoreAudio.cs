// Stand-in for NAudio.Wasapi's Core Audio endpoint, which needs Windows COM (ole32) that Mono on
// Linux lacks. Only what PritaLix's MainForm calls. The default render endpoint exists when the
// environment variable PRITALIX_AUDIO_LEVEL names a file; whatever plays the sound writes its level
// there as a number from 0 to 1, and MasterPeakValue reads the file again on each call. Without the
// variable there is no endpoint, and GetDefaultAudioEndpoint throws.
using System;
using System.Globalization;
using System.IO;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render }

    public enum Role { Multimedia }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            string path = Environment.GetEnvironmentVariable("PRITALIX_AUDIO_LEVEL");
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("no audio endpoint: PRITALIX_AUDIO_LEVEL is not set");
            return new MMDevice(new AudioMeterInformation(path));
        }

        public void Dispose() { }
    }

    public class MMDevice
    {
        internal MMDevice(AudioMeterInformation meter) { AudioMeterInformation = meter; }

        public AudioMeterInformation AudioMeterInformation { get; }
    }

    public class AudioMeterInformation
    {
        private readonly string path;

        internal AudioMeterInformation(string path) { this.path = path; }

        /// <summary>The level now in the file, 0 to 1.</summary>
        public float MasterPeakValue => float.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture);
    }
}
