namespace VelriFen.Setup.Core;

/// <summary>The other-recorder diagnostic: Found when another recorder is known to be on; Text has a
/// line per cause that is on or unknown, and is blank when all are off.</summary>
public sealed class ConflictReport(bool found, string text)
{
    public bool Found { get; } = found;
    public string Text { get; } = text;
}

/// <summary>Instant replay (NVIDIA ShadowPlay, AMD ReLive) read from its settings files and the registry.</summary>
public static class InstantReplaySignals
{
    /// <summary>AMD ReLive's InstantReplay switch under local app data; null when absent or unreadable.</summary>
    public static bool? Read(string localAppData) =>
        IniFile.Load(Path.Combine(localAppData, "AMD", "ReLive", "settings.ini")).Get("ReLive", "InstantReplay")?.ToLowerInvariant() switch
        {
            "1" or "true" => true,
            "0" or "false" => false,
            _ => null,
        };

    /// <summary>Either signal on means on; both unknown stays unknown; else off.</summary>
    /// <param name="relaunched">True after the overlay was relaunched: its files may still hold the old
    /// setting, so a known registry value alone decides.</param>
    public static bool? Combine(bool? files, bool? registry, bool relaunched) =>
        relaunched && registry != null ? registry
        : files == true || registry == true ? true
        : files == null && registry == null ? null : false;
}

/// <summary>The diagnostic's wording.</summary>
public static class ConflictCopy
{
    /// <summary>A line for each cause that is on (what to turn off), a softer line for each unknown.</summary>
    public static ConflictReport FromSignals(bool? gameBar, bool? instantReplay)
    {
        var lines = new[]
        {
            gameBar switch
            {
                true => "Windows Game Bar is recording in the background: turn off Capture in Settings > Gaming.",
                null => "Game Bar's capture setting could not be read; if clips go missing, check Settings > Gaming.",
                _ => null,
            },
            instantReplay switch
            {
                true => "Instant replay (ShadowPlay or ReLive) is on: turn it off in the graphics overlay.",
                null => "Instant replay could not be read; if clips go missing, check the graphics overlay.",
                _ => null,
            },
        };
        return new ConflictReport(gameBar == true || instantReplay == true, string.Join(Environment.NewLine, lines.Where(l => l != null)));
    }
}
