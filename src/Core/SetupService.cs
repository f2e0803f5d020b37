using System.Diagnostics;
using System.Globalization;
using System.Net;

namespace VelriFen.Setup.Core;

/// <summary>Sets OBS Studio up for clips and points Testicle's watch folder at the same folder, keeping
/// a backup before every change. All files are INI under the roaming app data root.</summary>
public sealed class SetupService(SetupRoots roots, IProcessGate recorder, IGameGate game, IGpuProbe gpu, IConflictProbe conflicts, IFileHolders holders)
{
    /// <summary>Testicle's settings, which hold its watch folder.</summary>
    private string WatchFile => Path.Combine(roots.AppData, "Testicle", "settings.ini");

    /// <summary>This app's own folder: settings.ini, license.ini and the backups.</summary>
    private string ConfigDir => Path.Combine(roots.AppData, "VelriFenConfig");

    private string LicenseFile => Path.Combine(ConfigDir, "license.ini");

    /// <summary>The recorder's executable, 64-bit first, or null when OBS Studio is not installed.</summary>
    public string? FindRecorder() => new[]
    {
        Path.Combine(roots.ProgramFiles, "obs-studio", "bin", "64bit", "obs64.exe"),
        Path.Combine(roots.ProgramFilesX86, "obs-studio", "bin", "32bit", "obs32.exe"),
    }.FirstOrDefault(File.Exists);

    /// <summary>Points the recorder's clips and Testicle's watch at one folder, with the replay buffer on
    /// and the encoder for the GPU. Refused, changing nothing, while OBS Studio or FiveM runs.</summary>
    public SetupResult SetUp(string folder)
    {
        if (recorder.IsRecorderRunning())
        {
            return Fail("Quit OBS Studio first, then set up again.");
        }

        if (game.IsFiveMRunning())
        {
            return Fail("Close FiveM first, then set up again.");
        }

        string encoder = "";
        return Backup("Before setup")
            ?? Edit(ProfileFile(), profile =>
            {
                var (section, key) = OutputKeys(profile);
                encoder = Encoder(gpu.Detect(), section == "AdvOut");
                profile.Set(section, key, folder);
                profile.Set(section, "RecRB", "true");
                profile.Set(section, "RecEncoder", encoder);
            })
            ?? Edit(WatchFile, watch => watch.Set("Watch", "Folder", folder))
            ?? new SetupResult(true, "Clips go to " + folder + ", recorded with the " + encoder + " encoder; Testicle watches the same folder.");
    }

    /// <summary>Compares the recorder's clip folder with Testicle's watch folder.</summary>
    public FolderMatch ReadMatch()
    {
        var profile = IniFile.Load(ProfileFile());
        var (section, key) = OutputKeys(profile);
        string? clips = Blank(profile.Get(section, key));
        string? watched = Blank(IniFile.Load(WatchFile).Get("Watch", "Folder"));
        bool replay = string.Equals(profile.Get(section, "RecRB"), "true", StringComparison.OrdinalIgnoreCase);
        var (level, summary) =
            clips == null ? (MatchLevel.Mismatch, "OBS Studio has no clip folder yet.")
            : watched == null ? (MatchLevel.Mismatch, "Testicle has no watch folder yet.")
            : !string.Equals(Full(clips), Full(watched), StringComparison.OrdinalIgnoreCase) ? (MatchLevel.Mismatch, "OBS Studio saves clips to a folder Testicle does not watch.")
            : !replay ? (MatchLevel.Notify, "The folders match, but OBS Studio's replay buffer is off.")
            : (MatchLevel.Ok, "The folders match and the replay buffer is on.");
        return new FolderMatch(level, summary, clips, watched, replay);
    }

    /// <summary>Points Testicle's watch folder at the recorder's clip folder.</summary>
    public SetupResult ResyncWatchFolder()
    {
        string? folder = ReadMatch().RecorderPath;
        if (folder == null)
        {
            return Fail("OBS Studio has no clip folder to sync to; set up clips first.");
        }

        return Backup("Before re-sync")
            ?? Edit(WatchFile, watch => watch.Set("Watch", "Folder", folder))
            ?? new SetupResult(true, "Testicle now watches " + folder + ".");
    }

    /// <summary>The backups, newest first.</summary>
    public IReadOnlyList<BackupSummary> ListBackups()
    {
        string dir = Path.Combine(ConfigDir, "backups");
        if (!Directory.Exists(dir))
        {
            return new List<BackupSummary>();
        }

        // Ids are UTC timestamps, so their order is the order the backups were made in.
        return Directory.GetDirectories(dir)
            .Select(d =>
            {
                var info = IniFile.Load(Path.Combine(d, "backup.ini"));
                return new BackupSummary(Path.GetFileName(d), info.Get("Backup", "CreatedUtc") ?? "", info.Get("Backup", "Reason") ?? "");
            })
            .OrderByDescending(b => b.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Copies a backup's recorder settings back, and Testicle's too when asked. Nothing is
    /// replaced unless confirmed and OBS Studio is closed.</summary>
    public SetupResult Restore(string id, bool confirmed, bool includeWatch)
    {
        if (!confirmed)
        {
            return Fail("Confirm first; nothing was replaced.");
        }

        if (recorder.IsRecorderRunning())
        {
            return Fail("Quit OBS Studio first; nothing was replaced.");
        }

        string dir = Path.Combine(ConfigDir, "backups", id);
        var info = IniFile.Load(Path.Combine(dir, "backup.ini"));
        int replaced = 0;
        foreach (string key in includeWatch ? new[] { "Recorder", "Watch" } : new[] { "Recorder" })
        {
            // Each copy is named after its key: recorder.ini goes back to the path under Recorder.
            string copy = Path.Combine(dir, key.ToLowerInvariant() + ".ini");
            string? target = info.Get("Backup", key);
            if (target != null && File.Exists(copy))
            {
                var failed = Step(target, () => File.Copy(copy, target, true));
                if (failed != null)
                {
                    return failed;
                }

                replaced++;
            }
        }

        return new SetupResult(true, "Restored " + replaced + (replaced == 1 ? " file" : " files") + " from the backup of " + info.Get("Backup", "CreatedUtc") + ".");
    }

    /// <summary>Whether re-sync is unlocked: license.ini holds a token.</summary>
    public LicenseState License() =>
        new(!string.IsNullOrWhiteSpace(IniFile.Load(LicenseFile).Get("License", "Token")));

    /// <summary>Sends the key to the licence server named in settings.ini; its answer is the token.</summary>
    public SetupResult Activate(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return Fail("Enter your licence key.");
        }

        string settings = Path.Combine(ConfigDir, "settings.ini");
        string? server = Blank(IniFile.Load(settings).Get("License", "Server"));
        if (server == null)
        {
            return Fail("No licence server is set in " + settings + ".");
        }

        string token;
        try
        {
            using var web = new WebClient();
            token = web.UploadString(server, key.Trim());
        }
        catch (WebException e) when (e.Response is HttpWebResponse refusal)
        {
            return Fail("The licence server refused this key (" + (int)refusal.StatusCode + ").");
        }
        catch (WebException e)
        {
            return Fail("The licence server did not answer: " + e.Message);
        }

        return Edit(LicenseFile, license => license.Set("License", "Token", token.Trim()))
            ?? new SetupResult(true, "Activated: re-sync is unlocked.");
    }

    /// <summary>The other-recorder diagnostic.</summary>
    public ConflictReport Diagnose() => conflicts.Probe();

    /// <summary>Ends every OBS Studio process and starts it again with the replay buffer on.</summary>
    public SetupResult RestartRecorder()
    {
        string? exe = FindRecorder();
        if (exe == null)
        {
            return Fail("OBS Studio was not found, so it was not restarted.");
        }

        foreach (var p in Process.GetProcessesByName("obs64").Concat(Process.GetProcessesByName("obs32")))
        {
            using (p)
            {
                p.Kill();
                p.WaitForExit(5000);
            }
        }

        Process.Start(new ProcessStartInfo(exe, "--startreplaybuffer") { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false })?.Dispose();
        return new SetupResult(true, "OBS Studio was restarted with the replay buffer on.");
    }

    /// <summary>OBS Studio's current profile, from global.ini.</summary>
    private string ProfileFile()
    {
        string obs = Path.Combine(roots.AppData, "obs-studio");
        string profile = IniFile.Load(Path.Combine(obs, "global.ini")).Get("Basic", "ProfileDir") ?? "Untitled";
        return Path.Combine(obs, "basic", "profiles", profile, "basic.ini");
    }

    /// <summary>Advanced output mode keeps recording in [AdvOut] under RecFilePath; every other mode in
    /// [SimpleOutput] under FilePath.</summary>
    private static (string Section, string PathKey) OutputKeys(IniFile profile) =>
        profile.Get("Output", "Mode") == "Advanced" ? ("AdvOut", "RecFilePath") : ("SimpleOutput", "FilePath");

    /// <summary>The encoder id for the GPU; the two output modes name the same encoders differently.</summary>
    private static string Encoder(GpuKind gpu, bool advanced) => gpu switch
    {
        GpuKind.Nvidia => advanced ? "jim_nvenc" : "nvenc",
        GpuKind.Intel => advanced ? "obs_qsv11" : "qsv",
        GpuKind.Amd => advanced ? "h264_texture_amf" : "amd",
        _ => advanced ? "obs_x264" : "x264",
    };

    /// <summary>Copies both settings files into a new backup folder; null when that worked.</summary>
    private SetupResult? Backup(string reason)
    {
        var now = DateTime.UtcNow;
        string dir = Path.Combine(ConfigDir, "backups", now.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture));
        string profile = ProfileFile();
        var info = new IniFile();
        info.Set("Backup", "CreatedUtc", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        info.Set("Backup", "Reason", reason);
        info.Set("Backup", "Recorder", profile);
        info.Set("Backup", "Watch", WatchFile);
        string infoFile = Path.Combine(dir, "backup.ini");
        return Step(infoFile, () => info.Save(infoFile))
            ?? Copy(profile, Path.Combine(dir, "recorder.ini"))
            ?? Copy(WatchFile, Path.Combine(dir, "watch.ini"));
    }

    private SetupResult? Copy(string from, string to) => File.Exists(from) ? Step(from, () => File.Copy(from, to)) : null;

    /// <summary>Loads, changes and saves one INI file.</summary>
    private SetupResult? Edit(string path, Action<IniFile> change) => Step(path, () =>
    {
        var ini = IniFile.Load(path);
        change(ini);
        ini.Save(path);
    });

    /// <summary>Runs one file step; an IOException becomes a failure that names the file and who
    /// holds it. Null when the step worked.</summary>
    private SetupResult? Step(string path, Action work)
    {
        try
        {
            work();
            return null;
        }
        catch (IOException e)
        {
            var names = holders.Describe(path);
            return Fail("Could not write " + path + ": "
                + (names.Count > 0 ? "a helper is using this file: " + string.Join(", ", names) : e.Message));
        }
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>A folder's full path without a trailing separator, for comparing.</summary>
    private static string Full(string folder) => Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static SetupResult Fail(string message) => new(false, message);
}
