/*
 * Checks how the conflict probe reads Game Bar and instant replay from the current user's registry
 * and from files in the temp tree. It also checks the rules that merge replay signals and turn
 * them into report text. The first test writes real registry values, probes, then switches every
 * source off and probes again. It runs one after the other.
 */
using Microsoft.Win32;

namespace VelriFen.Setup.Tests;

public class ConflictTests
{
    [Fact]
    public void ProbeReportsGameBarAndInstantReplayFromTheRegistryAndFiles()
    {
        using var pc = new TempPc();
        var probe = new WindowsConflictProbe(pc.Roots);
        // The registry keys sit outside the temp tree, so TempPc's Dispose never removes them and
        // this finally block has to.
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore"))
                key.SetValue("GameDVR_Enabled", 1, RegistryValueKind.DWord);
            // The replay flag is written as a four-byte binary value, not as a DWord.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\NVIDIA Corporation\Global\ShadowPlay\NVSPCAPS"))
                key.SetValue("DVREnabled", new byte[] { 1, 0, 0, 0 }, RegistryValueKind.Binary);
            var on = probe.Probe();
            Assert.True(on.Found);
            Assert.Contains("Game Bar is recording", on.Text);
            Assert.Contains("Instant replay (ShadowPlay or ReLive) is on", on.Text);

            using (var key = Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore"))
                key.SetValue("GameDVR_Enabled", 0, RegistryValueKind.DWord);
            // Once the vendor key is gone, the only replay source left is the settings file with
            // InstantReplay=false. Game Bar is now 0, so nothing is found and the text is empty.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\NVIDIA Corporation");
            pc.Write(pc.P("Local", "AMD", "ReLive", "settings.ini"), "[ReLive]\nInstantReplay=false\n");
            var off = probe.Probe();
            Assert.False(off.Found);
            Assert.Equal("", off.Text);
        }
        finally
        {
            // Passing false stops the delete from throwing when a key is already gone, as the
            // vendor key is after the delete above.
            Registry.CurrentUser.DeleteSubKeyTree(@"System\GameConfigStore", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\NVIDIA Corporation", false);
        }
    }

    [Fact]
    public void CombineAndTheReportFollowTheirRules()
    {
        // On a first run either true signal wins, two nulls stay unknown, and a false with a null
        // is false.
        Assert.True(InstantReplaySignals.Combine(true, null, relaunched: false));
        Assert.True(InstantReplaySignals.Combine(false, true, relaunched: false));
        Assert.Null(InstantReplaySignals.Combine(null, null, relaunched: false));
        Assert.False(InstantReplaySignals.Combine(false, null, relaunched: false));
        // After a relaunch, a false second signal overrules a true first one. A null second signal
        // leaves the first in force, as the next line shows.
        Assert.False(InstantReplaySignals.Combine(true, false, relaunched: true));
        Assert.True(InstantReplaySignals.Combine(true, null, relaunched: true));

        // The report has a line for each cause that is on or unknown.
        var unknown = ConflictCopy.FromSignals(null, null);
        Assert.False(unknown.Found);
        // Two unknown causes give two lines joined by one newline, and unknown does not count as
        // found.
        Assert.Equal(2, unknown.Text.Split('\n').Length);
        Assert.Contains("could not be read", unknown.Text);
        // With only Game Bar on, the text is that single line with no trailing newline.
        Assert.Equal("Windows Game Bar is recording in the background: turn off Capture in Settings > Gaming.", ConflictCopy.FromSignals(true, false).Text);
    }
}
