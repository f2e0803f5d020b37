using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>
/// The Windows recorder GPU heuristic: presence of the vendor runtime or
/// directory, checked in the order NVIDIA, Intel, AMD. It is a starting point that the demo's
/// probe result overrides; the manifest is built with every candidate regardless, so a wrong guess here
/// never trips validation.
/// </summary>
internal sealed class WindowsGpuProbe : IGpuProbe
{
    /// <summary>The install roots the vendor directories are found under.</summary>
    private readonly SetupRoots _roots;

    /// <summary>Creates the probe for the host's install roots.</summary>
    /// <param name="roots">The Program Files locations.</param>
    public WindowsGpuProbe(SetupRoots roots)
    {
        _roots = roots;
    }

    /// <inheritdoc />
    public GpuKind Detect()
    {
        // A named override wins (used by the gates and by a user who knows their card).
        string? forced = Environment.GetEnvironmentVariable("VELRIFEN_GPU");
        // The environment override comes before any disk check; any non-blank value decides, and
        // text it does not recognise gives Unknown instead of falling back to detection.
        if (!string.IsNullOrWhiteSpace(forced))
        {
            // The match ignores case and surrounding spaces, so " NVENC " selects Nvidia.
            return forced.Trim().ToLowerInvariant() switch
            {
                "nvidia" or "nvenc" => GpuKind.Nvidia,
                "intel" or "qsv" => GpuKind.Intel,
                "amd" or "amf" => GpuKind.Amd,
                "cpu" or "x264" or "software" => GpuKind.Cpu,
                _ => GpuKind.Unknown,
            };
        }

        // The NVIDIA driver installs the NVENC encoder.
        if (Directory.Exists(Path.Combine(_roots.ProgramFiles, "NVIDIA Corporation"))
            || Directory.Exists(Path.Combine(_roots.ProgramFiles, "NVIDIA GPU Computing Toolkit")))
        {
            // The checks stop at the first vendor found, so a machine with both NVIDIA and Intel
            // directories reports Nvidia.
            return GpuKind.Nvidia;
        }

        // Intel is looked for under both Program Files roots; AMD only under the main one.
        if (Directory.Exists(Path.Combine(_roots.ProgramFiles, "Intel"))
            || Directory.Exists(Path.Combine(_roots.ProgramFilesX86, "Intel")))
        {
            return GpuKind.Intel;
        }

        if (Directory.Exists(Path.Combine(_roots.ProgramFiles, "AMD")))
        {
            return GpuKind.Amd;
        }

        // Unknown says so plainly rather than inventing a card.
        return GpuKind.Unknown;
    }
}
