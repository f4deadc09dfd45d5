/*
 * Builds a fake hwmon chip folder and points PRITALIX_HWMON at its parent. It then checks that the
 * fan list shows readings and that "Set all" writes a scaled pwm value and switches to manual
 * mode. It also checks that "Auto" and closing the form put the enable file back to 2, and that
 * FanManager clamps percentages and changes nothing before Open.
 */
namespace PritaLix.Tests;

public class FanTests
{
    // One chip with a fan, a temperature, a pwm control and a second pwm whose enable file cannot be written.
    static string Chip() => Machine.Files(Path.Combine(Machine.Folder(), "hwmon0"),
        ("name", "nct6798"), ("fan1_input", "1200"), ("temp1_input", "41500"),
        ("pwm1", "128"), ("pwm1_enable", "2"), ("pwm2", "128"), ("pwm2_enable/x", ""));

    /// <summary>
    /// Joins each row's first two columns so the whole list can be compared as one string.
    /// </summary>
    static string Rows(MainForm form)
        => string.Join("; ", form.FanList.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " = " + i.SubItems[1].Text));

    [Fact]
    public void FansAreListedSetAndHandedBack()
    {
        string chip = Chip();
        Environment.SetEnvironmentVariable("PRITALIX_HWMON", Path.GetDirectoryName(chip));
        var form = Machine.Start();
        // temp1_input holds 41500, shown as 41.5 °C, and the pwm files produce no rows.
        Assert.Equal("nct6798 fan1 = 1200 RPM; nct6798 temp1 = 41.5 °C", Rows(form));
        File.WriteAllText(Path.Combine(chip, "fan1_input"), "1500");
        form.RefreshFans();
        Assert.Contains("fan1 = 1500 RPM", Rows(form));

        form.FanPercent.Value = 40;
        Machine.Find<Button>(form, "Set all").PerformClick();
        // 40% of 255 is 102 after truncation, and pwm1_enable becomes 1 for manual control.
        Assert.Equal("102", File.ReadAllText(Path.Combine(chip, "pwm1")));
        Assert.Equal("1", File.ReadAllText(Path.Combine(chip, "pwm1_enable")));
        // The control that throws is not counted.
        Assert.Contains("Fans: 40% accepted by 1 control(s).", Machine.Log(form));
        Machine.Find<Button>(form, "Auto").PerformClick();
        Assert.Equal("2", File.ReadAllText(Path.Combine(chip, "pwm1_enable")));
        Assert.Contains("Fans: 1 control(s) back on automatic.", Machine.Log(form));

        Machine.Find<Button>(form, "Set all").PerformClick();
        form.Close();
        // Set all is pressed again so that closing the form is what has to hand pwm1 back to
        // automatic.
        Assert.Equal("2", File.ReadAllText(Path.Combine(chip, "pwm1_enable")));
    }

    [Fact]
    public void SetAllClampsToZeroToHundredAndNeedsOpen()
    {
        string chip = Chip();
        Environment.SetEnvironmentVariable("PRITALIX_HWMON", Path.GetDirectoryName(chip));
        var fans = new FanManager();
        // Before Open no controls are known, so SetAll reports 0.
        Assert.Equal(0, fans.SetAll(50));
        fans.Open();
        fans.SetAll(130);
        // 130% is clamped to 100%, which writes the full 255.
        Assert.Equal("255", File.ReadAllText(Path.Combine(chip, "pwm1")));
        fans.SetAll(-5);
        Assert.Equal("0", File.ReadAllText(Path.Combine(chip, "pwm1")));
        fans.Close();
    }
}
