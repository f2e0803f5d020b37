/*
 * Runs the setup service over a fresh TempPc tree in each test. It covers writing the recorder
 * profile, encoder and watch folder, and how the two folders compare. It also covers re-sync,
 * backups and restore, and refusals while a file is held or the recorder or game runs. The last
 * tests check process-name matching and the order GPU detection follows. By default the profile is
 * the Untitled one, unless global.ini names another profile folder.
 */
namespace VelriFen.Setup.Tests;

public class SetupServiceTests
{
    [Fact]
    public void SetUpWritesProfileEncoderAndWatchAndKeepsABackup()
    {
        using var pc = new TempPc();
        // This vendor folder makes the GPU probe pick its encoder, which is written as nvenc in
        // simple output mode.
        Directory.CreateDirectory(pc.P("Program Files", "NVIDIA Corporation"));
        // The existing General Name must survive, showing that setup merges keys into the profile
        // rather than replacing it.
        pc.Write(pc.Profile, "[General]\nName=Untitled\n[SimpleOutput]\nFilePath=/old\n");
        var service = pc.Service();

        var result = service.SetUp(pc.P("Clips"));

        Assert.True(result.Ok, result.Message);
        var profile = IniFile.Load(pc.Profile);
        Assert.Equal("Untitled", profile.Get("General", "Name"));
        Assert.Equal(pc.P("Clips"), profile.Get("SimpleOutput", "FilePath"));
        Assert.Equal("true", profile.Get("SimpleOutput", "RecRB"));
        Assert.Equal("nvenc", profile.Get("SimpleOutput", "RecEncoder"));
        Assert.Equal(pc.P("Clips"), IniFile.Load(pc.Watch).Get("Watch", "Folder"));
        // Setup takes exactly one backup, labelled "Before setup", before it writes anything.
        Assert.Equal("Before setup", Assert.Single(service.ListBackups()).Reason);
    }

    [Fact]
    public void AdvancedOutputModeUsesItsOwnSectionAndEncoderNames()
    {
        using var pc = new TempPc();
        // ProfileDir in global.ini sends setup to the Clipping profile instead of Untitled.
        pc.Write(pc.P("Roaming", "obs-studio", "global.ini"), "[Basic]\nProfileDir=Clipping\n");
        // In Advanced mode the folder goes to AdvOut RecFilePath, and SimpleOutput is left
        // untouched.
        string profile = pc.Write(pc.P("Roaming", "obs-studio", "basic", "profiles", "Clipping", "basic.ini"), "[Output]\nMode=Advanced\n");
        // This vendor folder yields the texture encoder name in the advanced section.
        Directory.CreateDirectory(pc.P("Program Files", "AMD"));

        Assert.True(pc.Service().SetUp(pc.P("Clips")).Ok);

        var ini = IniFile.Load(profile);
        Assert.Equal(pc.P("Clips"), ini.Get("AdvOut", "RecFilePath"));
        Assert.Equal("h264_texture_amf", ini.Get("AdvOut", "RecEncoder"));
        Assert.Null(ini.Get("SimpleOutput", "FilePath"));
    }

    [Fact]
    public void ReadMatchGivesEachLevel()
    {
        using var pc = new TempPc();
        var service = pc.Service();
        // With neither file present the level is Mismatch.
        Assert.Equal(MatchLevel.Mismatch, service.ReadMatch().Level);

        pc.Write(pc.Profile, "[SimpleOutput]\nFilePath=" + pc.P("Clips") + "\nRecRB=false\n");
        // A profile with no watch file reads back a null watch path.
        Assert.Null(service.ReadMatch().WatchPath);

        pc.Write(pc.Watch, "[Watch]\nFolder=" + pc.P("Other") + "\n");
        Assert.Equal(MatchLevel.Mismatch, service.ReadMatch().Level);

        // The same folder written with other case and a trailing separator still matches.
        pc.Write(pc.Watch, "[Watch]\nFolder=" + pc.P("CLIPS") + Path.DirectorySeparatorChar + "\n");
        // Case and a trailing separator are ignored when comparing the folders. Matching folders
        // with RecRB=false give Notify, and RecRB=true gives Ok.
        Assert.Equal(MatchLevel.Notify, service.ReadMatch().Level);

        pc.Write(pc.Profile, "[SimpleOutput]\nFilePath=" + pc.P("Clips") + "\nRecRB=true\n");
        Assert.Equal(MatchLevel.Ok, service.ReadMatch().Level);
    }

    [Fact]
    public void ResyncPointsTheWatchAtTheRecorderFolder()
    {
        using var pc = new TempPc();
        var service = pc.Service();
        // Without a profile, re-sync fails and creates no watch file.
        Assert.False(service.ResyncWatchFolder().Ok);
        Assert.False(File.Exists(pc.Watch));

        pc.Write(pc.Profile, "[SimpleOutput]\nFilePath=" + pc.P("Clips") + "\n");
        pc.Write(pc.Watch, "[Watch]\nFolder=" + pc.P("Other") + "\n");

        Assert.True(service.ResyncWatchFolder().Ok);
        Assert.Equal(pc.P("Clips"), IniFile.Load(pc.Watch).Get("Watch", "Folder"));
        // Re-sync takes its own backup, labelled "Before re-sync".
        Assert.Equal("Before re-sync", Assert.Single(service.ListBackups()).Reason);
    }

    [Fact]
    public void RestoreNeedsConfirmationAndTakesTheWatchOnlyWhenAsked()
    {
        using var pc = new TempPc();
        pc.Write(pc.Profile, "[SimpleOutput]\nFilePath=/old\n");
        pc.Write(pc.Watch, "[Watch]\nFolder=/old\n");
        var service = pc.Service();
        Assert.True(service.SetUp(pc.P("Clips")).Ok);
        string id = Assert.Single(service.ListBackups()).Id;

        // An unconfirmed restore fails and leaves the profile at the folder setup wrote.
        Assert.False(service.Restore(id, confirmed: false, includeWatch: true).Ok);
        Assert.Equal(pc.P("Clips"), IniFile.Load(pc.Profile).Get("SimpleOutput", "FilePath"));

        // With includeWatch false, only the profile goes back to /old.
        Assert.True(service.Restore(id, confirmed: true, includeWatch: false).Ok);
        Assert.Equal("/old", IniFile.Load(pc.Profile).Get("SimpleOutput", "FilePath"));
        Assert.Equal(pc.P("Clips"), IniFile.Load(pc.Watch).Get("Watch", "Folder"));

        // The same backup id works a second time, so restoring does not use up a backup.
        Assert.True(service.Restore(id, confirmed: true, includeWatch: true).Ok);
        Assert.Equal("/old", IniFile.Load(pc.Watch).Get("Watch", "Folder"));
    }

    [Fact]
    public void AWriteToAHeldFileNamesTheHolder()
    {
        using var pc = new TempPc();
        pc.Write(pc.Watch, "[Watch]\nFolder=/old\n");
        // FileShare.None makes this test process the holder, so the error must give the path and
        // this process's id.
        using var held = new FileStream(pc.Watch, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var result = pc.Service().SetUp(pc.P("Clips"));

        Assert.False(result.Ok);
        Assert.Contains(pc.Watch, result.Message);
        Assert.Contains("a helper is using this file: ", result.Message);
        Assert.Contains(" " + System.Diagnostics.Process.GetCurrentProcess().Id, result.Message);
    }

    [Fact]
    public void RecorderAndGameStandInsBlockSetUpAndRestoreWhileTheyRun()
    {
        using var pc = new TempPc();
        var service = pc.Service();
        // pc.Start copies a helper executable under the recorder's or the game's name, which these
        // gates then detect by process name.
        var gate = new WindowsProcessGate();
        var game = new WindowsGameGate();
        using (var obs = pc.Start("obs64"))
        {
            Assert.True(gate.IsRecorderRunning());
            Assert.StartsWith("Quit OBS Studio first", service.SetUp(pc.P("Clips")).Message);
            // Restore fails while the recorder runs, even for an id that does not exist.
            Assert.False(service.Restore("any", confirmed: true, includeWatch: true).Ok);
            // Waiting for the exit keeps the check below from still seeing the dying process.
            obs.Kill();
            obs.WaitForExit();
        }

        Assert.False(gate.IsRecorderRunning());
        using (var fiveM = pc.Start("FiveM"))
        {
            Assert.True(game.IsFiveMRunning());
            Assert.StartsWith("Close FiveM first", service.SetUp(pc.P("Clips")).Message);
            fiveM.Kill();
            fiveM.WaitForExit();
        }

        Assert.False(game.IsFiveMRunning());
        // The blocked attempts wrote no profile and took no backup.
        Assert.False(File.Exists(pc.Profile));
        Assert.Empty(service.ListBackups());
    }

    [Fact]
    public void FiveMNamesIncludeItsSubProcessesAndServer()
    {
        // Matching ignores case and accepts the server and a name with an underscore suffix. It
        // rejects "FiveMx" and the bare game name.
        Assert.All(new[] { "fivem", "FXServer", "FiveM_b2699_GTAProcess" }, n => Assert.True(FiveMFocusMute.IsFiveMProcessName(n)));
        Assert.All(new[] { "FiveMx", "GTA5" }, n => Assert.False(FiveMFocusMute.IsFiveMProcessName(n)));
    }

    [Fact]
    public void GpuProbeChecksNvidiaThenIntelThenAmdAndTheOverrideWins()
    {
        using var pc = new TempPc();
        var probe = new WindowsGpuProbe(pc.Roots);
        // Each later folder outranks the earlier ones: the (x86) vendor beats the first, and the
        // last vendor beats both.
        Assert.Equal(GpuKind.Unknown, probe.Detect());
        Directory.CreateDirectory(pc.P("Program Files", "AMD"));
        Assert.Equal(GpuKind.Amd, probe.Detect());
        Directory.CreateDirectory(pc.P("Program Files (x86)", "Intel"));
        Assert.Equal(GpuKind.Intel, probe.Detect());
        Directory.CreateDirectory(pc.P("Program Files", "NVIDIA Corporation"));
        Assert.Equal(GpuKind.Nvidia, probe.Detect());
        try
        {
            // The override is trimmed and compared without case. An unknown value gives Unknown
            // even with vendor folders present, so it always overrules the folders.
            Environment.SetEnvironmentVariable("VELRIFEN_GPU", " X264 ");
            Assert.Equal(GpuKind.Cpu, probe.Detect());
            Environment.SetEnvironmentVariable("VELRIFEN_GPU", "voodoo");
            Assert.Equal(GpuKind.Unknown, probe.Detect());
        }
        finally
        {
            // The variable is process-wide, so it is cleared even when an assert fails.
            Environment.SetEnvironmentVariable("VELRIFEN_GPU", null);
        }
    }
}
