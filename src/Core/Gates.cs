namespace VelriFen.Setup.Core;

/// <summary>Tells whether the recorder is running; its settings must not be written while it is.</summary>
public interface IProcessGate
{
    bool IsRecorderRunning();
}

/// <summary>Tells whether the game is running; setup waits until it is closed.</summary>
public interface IGameGate
{
    bool IsFiveMRunning();
}

/// <summary>Guesses the GPU, which picks the encoder.</summary>
public interface IGpuProbe
{
    GpuKind Detect();
}

/// <summary>Looks for other recorders that compete for the same clips.</summary>
public interface IConflictProbe
{
    ConflictReport Probe();
}

/// <summary>Names the processes that hold a file open.</summary>
public interface IFileHolders
{
    IReadOnlyList<string> Describe(string path);
}

/// <summary>The FiveM process names: FiveM and FXServer, and FiveM's own sub-processes (FiveM_...), ignoring case.</summary>
public static class FiveMFocusMute
{
    public static bool IsFiveMProcessName(string name) =>
        string.Equals(name, "FiveM", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "FXServer", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("FiveM_", StringComparison.OrdinalIgnoreCase);
}
