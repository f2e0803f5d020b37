using Microsoft.Win32;

namespace VelriFen.Setup;

/// <summary>NVIDIA ShadowPlay's instant-replay switch in the user's registry.</summary>
internal static class ShadowPlayRegistry
{
    /// <summary>DVREnabled as a DWORD, or the first byte of a binary value: nonzero is on; null when
    /// absent or unreadable.</summary>
    public static bool? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\NVIDIA Corporation\Global\ShadowPlay\NVSPCAPS");
            return key?.GetValue("DVREnabled") switch
            {
                int i => i != 0,
                byte[] b when b.Length > 0 => b[0] != 0,
                _ => null,
            };
        }
        catch
        {
            // A registry access failure reads the same as an absent value.
            return null;
        }
    }
}
