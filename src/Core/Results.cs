namespace VelriFen.Setup.Core;

/// <summary>The outcome of a step: whether it did its work, and a plain message for the user.</summary>
public sealed class SetupResult(bool ok, string message)
{
    public bool Ok { get; } = ok;
    public string Message { get; } = message;
}

/// <summary>One backup folder (its name is the Id), as the restore list shows it.</summary>
public sealed class BackupSummary(string id, string createdUtc, string reason)
{
    public string Id { get; } = id;
    public string CreatedUtc { get; } = createdUtc;
    public string Reason { get; } = reason;
}

/// <summary>Whether re-sync is unlocked: the licence server has handed out a token.</summary>
public sealed class LicenseState(bool activated)
{
    public bool Activated { get; } = activated;
}

/// <summary>How well the recorder's clip folder and Testicle's watch folder agree.</summary>
public enum MatchLevel { Ok, Notify, Mismatch }

/// <summary>The folder match as the status form shows it; a path is null when none is set.</summary>
public sealed class FolderMatch(MatchLevel level, string summary, string? recorderPath, string? watchPath, bool replayOn)
{
    public MatchLevel Level { get; } = level;
    public string Summary { get; } = summary;
    public string? RecorderPath { get; } = recorderPath;
    public string? WatchPath { get; } = watchPath;
    public bool ReplayOn { get; } = replayOn;
}
