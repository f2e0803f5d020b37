using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>The Windows Restart Manager: asks which processes hold one file
/// open so the installer says "a helper is using this file", naming the helper.
/// Restart Manager is the documented mechanism for exactly this question.</summary>
internal sealed class WindowsFileHolders : IFileHolders
{
    /// <summary>The shared per-process holder probe.</summary>
    public static readonly WindowsFileHolders Instance = new();

    /// <inheritdoc />
    public IReadOnlyList<string> Describe(string path)
    {
        var names = new List<string>();
        string key = Guid.NewGuid().ToString("N");
        // A nonzero result is a Win32 error; any failure gives an empty list, which callers see
        // the same as no holders.
        if (RmStartSession(out uint session, 0, key) != 0)
        {
            return names;
        }

        // Once a session is open, the finally ends it on every exit path, early returns included.
        try
        {
            if (RmRegisterResources(session, 1, new[] { path }, 0, IntPtr.Zero, 0, null) != 0)
            {
                return names;
            }

            uint needed = 0, listed = 0;
            // The first call passes no buffer and only learns how many holders there are; a zero
            // status here means the empty list already fit, so nothing holds the file.
            int status = RmGetList(session, out needed, ref listed, null, out _);
            if (needed == 0 || status == 0)
            {
                return names;
            }

            // The second call reads into a buffer of exactly the reported size; if a holder
            // appears in between, the call fails and the result is empty rather than retried.
            var info = new RmProcessInfo[needed];
            listed = needed;
            if (RmGetList(session, out needed, ref listed, info, out _) != 0)
            {
                return names;
            }

            // The count is bounded by both the reported number and the buffer length, so the loop
            // never reads past the array.
            int count = (int)Math.Min(listed, (uint)info.Length);
            for (int i = 0; i < count; i++)
            {
                // The friendly name when present ("NVIDIA Overlay"), else "pid"; the process id follows.
                string app = info[i].AppName;
                if (string.IsNullOrWhiteSpace(app))
                {
                    app = "pid";
                }

                // Entries read "name id", for example "pid 4312" when there is no friendly name;
                // invariant culture keeps the digits unlocalised.
                names.Add(app.Trim() + " " + info[i].Process.ProcessId.ToString(CultureInfo.InvariantCulture));
            }
        }
        catch (DllNotFoundException)
        {
            // Restart Manager missing (very unusual): report nothing rather than guess.
            return names;
        }
        finally
        {
            RmEndSession(session);
        }

        return names;
    }

    /// <summary>The Restart Manager process info record.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        /// <summary>The unique process key.</summary>
        public RmUniqueProcess Process;

        /// <summary>The friendly application name.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AppName;

        /// <summary>The service short name when the holder is a service.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServiceName;

        /// <summary>The application type.</summary>
        public uint ApplicationType;

        /// <summary>The application status bits.</summary>
        public uint AppStatus;

        /// <summary>The owning session, unused.</summary>
        public uint SessionId;

        /// <summary>True when the holder can be restarted by the Manager itself.</summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    /// <summary>The Restart Manager unique process key.</summary>
    private struct RmUniqueProcess
    {
        /// <summary>The process id.</summary>
        public int ProcessId;

        /// <summary>The process start time, part of the stable key.</summary>
        public FILETIME StartTime;
    }

    /// <summary>Opens a Restart Manager session.</summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, int reserved, string key);

    /// <summary>Registers the files whose holders are asked about.</summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint files, string[] fileNames, uint applications, IntPtr applicationInfo, uint services, string[]? serviceNames);

    /// <summary>Reads the holder list for the registered resources.</summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session, out uint needed, ref uint listed, [Out] RmProcessInfo[]? info, out uint rebootReasons);

    /// <summary>Closes the session.</summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);
}
