/*
 * Checks that a remembered password round-trips through DataStore's EncryptString and
 * DecryptString, and that MonitorInfo.GetRezIndex finds a saved resolution among a monitor's
 * modes.
 */
using FENVOMEX.Launcher.Wpf.Utilities;
using Xunit;

namespace FENVOMEX.Launcher.Wpf.Tests;

public class UtilitiesTests {
    [Fact]
    public void RememberedPassword_DecryptsBack_IsNotStoredInPlainText_AndForeignTextGivesEmpty() {
        var stored = DataStore.EncryptString(DataStore.ToSecureString("hunter2-password"));

        Assert.DoesNotContain("hunter2", stored);
        Assert.Equal("hunter2-password", DataStore.ToInsecureString(DataStore.DecryptString(stored)));
        // Text that EncryptString did not produce decrypts to an empty string instead of throwing.
        Assert.Equal("", DataStore.ToInsecureString(DataStore.DecryptString("not what EncryptString wrote")));
    }

    [Fact]
    public void SavedResolution_IsFoundAmongTheMonitorModes_OrMinusOne() {
        var monitor = new ScreenUtil.MonitorInfo { Name = @"\\.\DISPLAY1" };
        monitor.SupportedResoloutions.Add(new ScreenUtil.RezConfig(1280, 720, 60));
        monitor.SupportedResoloutions.Add(new ScreenUtil.RezConfig(1920, 1080, 60));
        monitor.SupportedResoloutions.Add(new ScreenUtil.RezConfig(1920, 1080, 144));

        // The refresh rate must match as well. For example, 1920x1080 at 60 Hz is index 1, and
        // only the 144 Hz entry matches here.
        Assert.Equal(2, monitor.GetRezIndex(1920, 1080, 144));
        // No mode has 75 Hz, so the result is -1.
        Assert.Equal(-1, monitor.GetRezIndex(1920, 1080, 75));
    }
}
