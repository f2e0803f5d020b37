using System.Diagnostics;
using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>The Windows OBS probe: obs64 or obs32 by process name.</summary>
internal sealed class WindowsProcessGate : IProcessGate
{
    /// <inheritdoc />
    public bool IsRecorderRunning()
    {
        // Both the 64-bit and 32-bit OBS builds count as the recorder being open.
        bool running = false;
        foreach (string name in new[] { "obs64", "obs32" })
        {
            Process[] found;
            try
            {
                found = Process.GetProcessesByName(name);
            }
            catch
            {
                // A failed lookup skips only that name; the other build is still checked.
                continue;
            }

            if (found.Length > 0)
            {
                running = true;
            }

            // Every returned instance is disposed, even after a match; the loop never stops early,
            // so both names are always queried.
            foreach (var p in found)
            {
                p.Dispose();
            }
        }

        return running;
    }
}
