using System.Diagnostics;
using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>The Windows FiveM probe: any process named FiveM or FXServer. The
/// name match is pure and tested; this class only runs Process.GetProcesses and disposes each entry.</summary>
internal sealed class WindowsGameGate : IGameGate
{
    /// <inheritdoc />
    public bool IsFiveMRunning()
    {
        Process[] all;
        try
        {
            all = Process.GetProcesses();
        }
        catch
        {
            // If the process list cannot be read, the answer is "not running" rather than an
            // error.
            return false;
        }

        try
        {
            foreach (var p in all)
            {
                if (FiveMFocusMute.IsFiveMProcessName(p.ProcessName))
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            // Every process in the snapshot holds a handle, so all are disposed, including those
            // after an early match.
            foreach (var p in all)
            {
                p.Dispose();
            }
        }
    }
}
