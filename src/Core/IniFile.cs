namespace VelriFen.Setup.Core;

/// <summary>An INI file edited in place: OBS Studio's, Testicle's and this app's settings. Lines it is
/// not asked to change are kept as they were, comments and order included.</summary>
public sealed class IniFile
{
    private readonly List<string> _lines = new();

    /// <summary>Reads a file; a missing file is empty.</summary>
    public static IniFile Load(string path)
    {
        var ini = new IniFile();
        if (File.Exists(path))
        {
            ini._lines.AddRange(File.ReadAllLines(path));
        }

        return ini;
    }

    /// <summary>The value of a key, or null when the section or key is absent.</summary>
    public string? Get(string section, string key)
    {
        int i = Find(section, key, out _);
        return i < 0 ? null : _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim();
    }

    /// <summary>Sets a key in place, else appends it to its section, else adds the section.</summary>
    public void Set(string section, string key, string value)
    {
        int i = Find(section, key, out int end);
        string line = key + "=" + value;
        if (i >= 0)
        {
            _lines[i] = line;
        }
        else if (end >= 0)
        {
            _lines.Insert(end, line);
        }
        else
        {
            _lines.Add("[" + section + "]");
            _lines.Add(line);
        }
    }

    /// <summary>Writes the file, creating its folder.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, _lines);
    }

    /// <summary>The line of a key in a section, or -1. <paramref name="end"/> is where a new key of the
    /// section goes (after its last non-blank line), or -1 when the section is absent.</summary>
    private int Find(string section, string key, out int end)
    {
        end = -1;
        bool inside = false;
        for (int i = 0; i < _lines.Count; i++)
        {
            string t = _lines[i].Trim();
            int eq = t.IndexOf('=');
            if (t.StartsWith("[") && t.EndsWith("]"))
            {
                inside = string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                end = inside ? i + 1 : end;
            }
            else if (inside && t.Length > 0)
            {
                end = i + 1;
                if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return -1;
    }
}
