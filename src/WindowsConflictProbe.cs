using Microsoft.Win32;
using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>
/// The two common white-check causes, read on Windows: instant-replay
/// signals and the Windows Game DVR switches. Both are read-only and only shape the screen 4 diagnostic.
/// </summary>
internal sealed class WindowsConflictProbe : IConflictProbe
{
    /// <summary>The roots; only the local app data path is read.</summary>
    private readonly SetupRoots _roots;

    /// <summary>Creates the probe.</summary>
    /// <param name="roots">The host's install roots.</param>
    public WindowsConflictProbe(SetupRoots roots)
    {
        _roots = roots;
    }

    /// <summary>
    /// Combines the instant-replay signals (local app data and the ShadowPlay registry) with the
    /// Game DVR switches into the diagnostic report.
    /// </summary>
    public ConflictReport Probe()
    {
        bool? instantReplay = InstantReplaySignals.Combine(
            InstantReplaySignals.Read(_roots.LocalAppData),
            ShadowPlayRegistry.Read(), relaunched: false);
        return ConflictCopy.FromSignals(ReadGameBar(), instantReplay);
    }

    /// <summary>
    /// The Game DVR capture reads (GameDVR_Enabled, AppCaptureEnabled). Only a value that is present
    /// counts; an absent value is unknown, not off.
    /// </summary>
    /// <returns>True or false when a value is present, null when not.</returns>
    private static bool? ReadGameBar()
    {
        int? policy = ReadDword(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR");
        // A policy value of 0 forces off whatever the per-user switches say; any other value, or
        // none, falls through to the user values.
        if (policy == 0)
        {
            return false;
        }

        int? enabled = ReadDword(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled");
        int? capture = ReadDword(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled");
        // Unknown only when both user values are absent; one present value is enough to decide.
        if (enabled == null && capture == null)
        {
            return null;
        }

        // Either switch at exactly 1 counts as on; any other present value reads as off, so
        // enabled 0 with capture absent gives false.
        return enabled == 1 || capture == 1;
    }

    /// <summary>
    /// Reads one DWORD registry value, tolerating an absent key or a non-numeric value.
    /// </summary>
    private static int? ReadDword(RegistryKey hive, string subkey, string name)
    {
        try
        {
            using var key = hive.OpenSubKey(subkey);
            object? value = key?.GetValue(name);
            // DWORD values come back boxed as int; a string of digits such as "1" is also
            // accepted, and any other type reads as absent.
            if (value is int i)
            {
                return i;
            }

            if (value is string s && int.TryParse(s, out var parsed))
            {
                return parsed;
            }

            return null;
        }
        catch
        {
            // A registry access failure is treated the same as an absent value.
            return null;
        }
    }
}
