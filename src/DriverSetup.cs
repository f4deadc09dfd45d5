/*
 * Checks whether the SMBus driver can be opened and, on request, installs it from resources
 * embedded in the assembly. Install writes three resources to disk, each only after its SHA-256
 * matches the digest paired with it. It then runs the bundled installer and waits for it to close.
 * Readiness is judged the same way before and after install, by opening and closing a fresh Smbus
 * whose failure reason goes to the log.
 */
using System.Security.Cryptography;

namespace PritaLix;

/// <summary>Ensures the DDR5 SMBus driver (PawnIO + SmbusI801) is installed, using the copies built into this
/// program, with an integrity check on every file. No downloads — it all ships inside the exe.</summary>
internal static class DriverSetup
{
    // SHA256 of the bundled files — verified before any file is written.
    // If a resource ever fails this check, install is refused rather than trusted.
    private const string SetupRes = "Drivers.PawnIO_setup.exe";
    /// <summary>
    /// Digests are uppercase hex, but the comparison ignores case.
    /// </summary>
    private const string SetupSha256 = "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032";

    private const string DllRes = "Drivers.PawnIOLib.dll";
    private const string DllSha256 = "C6E7C2F54643EF9CB51B9A3EC7B0EFC9E204803C206F33014E39F281546EA9B4";

    private const string BinRes = "Drivers.SmbusI801.bin";
    private const string BinSha256 = "A0F7D066E7EFDA28C0E754C1F52DBD8DC280D388BA8575B514A80CB67490530C";

    /// <summary>Non-blocking check. Returns true if the SMBus driver is ready.
    /// If it's missing, logs once and returns false — the caller shows a button that lets the user install.</summary>
    public static bool EnsureInstalled(Action<string>? log)
    {
        // The reason text comes straight from Smbus.Open.
        if (IsReady(out string why)) return true;
        log?.Invoke("RGB RAM driver not installed (" + why + "). Click 'Install PawnIO SMBus driver' to install it.");
        return false;
    }

    /// <summary>Install on demand. Copies the verified files and runs the PawnIO installer.</summary>
    public static bool InstallNow(Action<string>? log)
    {
        if (!AskUser()) { log?.Invoke("Driver install cancelled."); return false; }
        // Any exception in this block, including a hash mismatch or a failed write, is logged and
        // returns false without the readiness check below.
        try
        {
            string exeDir = AppContext.BaseDirectory;

            // Extract the PawnIO installer to a temp folder and the SMBus files next to the exe (each verified first), then run the installer
            string tmp = Path.Combine(Path.GetTempPath(), "PritaLixDrivers");
            // CreateDirectory does nothing if the folder exists, so repeated installs reuse it and
            // overwrite the files in it.
            Directory.CreateDirectory(tmp);
            string setupExe = Path.Combine(tmp, "PawnIO_setup.exe");
            ExtractVerified(SetupRes, SetupSha256, setupExe);   // shipped inside the exe
            // Resources are extracted in this order, so a mismatch in a later one leaves the
            // earlier files already written.
            ExtractVerified(DllRes, DllSha256, Path.Combine(exeDir, "PawnIOLib.dll"));
            ExtractVerified(BinRes, BinSha256, Path.Combine(exeDir, "SmbusI801.bin"));
            log?.Invoke("SMBus files copied next to PritaLix.exe.");
            log?.Invoke("Opening the PawnIO installer. Approve it to finish the driver install.");

            var psi = new System.Diagnostics.ProcessStartInfo { FileName = setupExe, UseShellExecute = true };
            // Start can return null when the shell creates no new process, hence the null check.
            // WaitForExit blocks the calling thread until the installer closes.
            using (var p = System.Diagnostics.Process.Start(psi)) p?.WaitForExit();
        }
        catch (Exception ex)
        {
            log?.Invoke("Driver setup failed: " + ex.Message);
            return false;
        }

        // Confirm it took
        if (IsReady(out string why)) { log?.Invoke("RGB RAM driver is ready."); return true; }
        // Reaching this line means the installer closed and the bus still cannot be opened, for
        // example because the user declined the install.
        log?.Invoke("Driver still not ready: " + why);
        return false;
    }

    private static bool IsReady(out string why)
    {
        // A fresh Smbus is opened and closed right away, so the probe holds no handle afterwards.
        var bus = new Smbus();
        bool r = bus.Open(out why);
        bus.Close();
        return r;
    }

    private static bool AskUser()
    {
        var owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
        if (owner != null && owner.InvokeRequired)
            return (bool)owner.Invoke(() =>
                MessageBox.Show(owner, "PritaLix needs the PawnIO driver to control DDR5 RGB RAM.\n\nThe driver files are built into PritaLix. The PawnIO installer will open, and you approve it to finish.\n\nInstall now?",
                    "PritaLix — Driver setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        return MessageBox.Show(owner, "PritaLix needs the PawnIO driver to control DDR5 RGB RAM.\n\nThe driver files are built into PritaLix. The PawnIO installer will open, and you approve it to finish.\n\nInstall now?",
            "PritaLix — Driver setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    // Extract a bundled file and refuse to use it if its hash doesn't match what we ship
    private static void ExtractVerified(string resourceName, string expectedSha256, string destPath)
    {
        using Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("Missing built-in file: " + resourceName);
        // The whole resource is read into memory so the bytes that are hashed are the same bytes
        // that get written. Nothing reaches destPath unless the digest matches, and an existing
        // file there is overwritten.
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        byte[] data = ms.ToArray();
        string actual = Convert.ToHexString(SHA256.HashData(data));
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Hash mismatch for " + resourceName + ". Install refused.");
        File.WriteAllBytes(destPath, data);
    }
}
