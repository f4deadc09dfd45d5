/*
 * Moves SmbusI801.bin away so the install button is offered, then clicks it twice. A timer answers
 * the setup question first with No and then with Yes. The log must show a cancel and then a
 * failure naming a missing built-in file, and the module is moved back in finally.
 */
namespace PritaLix.Tests;

public class InstallTests
{
    // Answers the install question with the given button as soon as it shows.
    static System.Windows.Forms.Timer Answer(string button)
    {
        // A WinForms timer ticks on the UI thread, so its click on the dialog button happens on
        // the thread that owns the controls.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var ask = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "PritaLix — Driver setup");
            var b = ask == null ? null : Machine.Find<Button>(ask, button);
            // The timer stops before clicking so the same dialog is not answered twice.
            if (b != null) { timer.Stop(); b.PerformClick(); }
        };
        timer.Start();
        return timer;
    }

    static void Install(MainForm form, string answer, string expected)
    {
        using var timer = Answer(answer);
        form.InstallButton.PerformClick();
        // Waits up to 200 rounds of 20 ms, about 4 s, because the expected log line may arrive
        // after PerformClick returns.
        for (int i = 0; i < 200 && !Machine.Log(form).Contains(expected); i++) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.Contains(expected, Machine.Log(form));
    }

    [Fact]
    public void InstallAsksFirstAndRefusesWithoutTheVerifiedFiles()
    {
        File.Move(Machine.Module, Machine.Module + ".away");
        try
        {
            using var form = Machine.Start();
            Install(form, "No", "Driver install cancelled.");
            Install(form, "Yes", "Driver setup failed: Missing built-in file: Drivers.PawnIO_setup.exe");
            // Without the module no sticks are set up, even after the failed install.
            Assert.Empty(form.Sticks);
        }
        finally { File.Move(Machine.Module + ".away", Machine.Module); }
    }
}
