using System.Diagnostics;

// The forms share one display, and VELRIFEN_GPU is process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelriFen.Setup.Tests;

/// <summary>A Windows-like tree of its own under the temp folder, and the service the program builds over it.</summary>
sealed class TempPc : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "velrifen-" + Guid.NewGuid().ToString("N"));

    public SetupRoots Roots => new(P("Program Files"), P("Program Files (x86)"), P("Local"), P("Roaming"));

    public string Profile => P("Roaming", "obs-studio", "basic", "profiles", "Untitled", "basic.ini");

    public string Watch => P("Roaming", "Testicle", "settings.ini");

    public string P(params string[] parts) => Path.Combine(new[] { Dir }.Concat(parts).ToArray());

    public SetupService Service() =>
        new(Roots, new WindowsProcessGate(), new WindowsGameGate(), new WindowsGpuProbe(Roots), new WindowsConflictProbe(Roots), WindowsFileHolders.Instance);

    public string Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>Starts the process stand-in as OBS Studio or FiveM.</summary>
    public Process Start(string name)
    {
        string exe = Write(P("bin", name + ".exe"), "");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "process"), exe, true);
        return Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })!;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
