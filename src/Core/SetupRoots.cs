namespace VelriFen.Setup.Core;

/// <summary>The host folders: where programs are installed (64- and 32-bit), and the local and roaming
/// app data where OBS Studio, Testicle and this app keep their settings.</summary>
public sealed class SetupRoots(string programFiles, string programFilesX86, string localAppData, string appData)
{
    public string ProgramFiles { get; } = programFiles;
    public string ProgramFilesX86 { get; } = programFilesX86;
    public string LocalAppData { get; } = localAppData;
    public string AppData { get; } = appData;
}

/// <summary>The GPU family that picks the recorder's hardware encoder.</summary>
public enum GpuKind { Unknown, Nvidia, Intel, Amd, Cpu }
