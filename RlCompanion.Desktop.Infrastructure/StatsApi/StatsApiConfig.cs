using System.Globalization;

namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// The game's Stats API settings file: the API sends nothing until its <c>PacketSendRate</c> is
/// above zero.
/// </summary>
public sealed class StatsApiConfig(string path)
{
    private const string Section = "[TAGame.MatchStatsExporter_TA]";
    private const string Key = "PacketSendRate";

    /// <summary>The file in the game's default install folder.</summary>
    public static string DefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Epic Games", "rocketleague", "TAGame", "Config", "DefaultStatsAPI.ini");

    /// <summary>True when the file sets a packet rate above zero.</summary>
    public bool IsEnabled() =>
        File.Exists(path) && File.ReadAllLines(path).Any(line => Rate(line) > 0);

    /// <summary>Sets the packet rate, keeping every other line; a missing key or file is written
    /// under the exporter's section.</summary>
    public void Enable(int packetSendRate)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var setting = $"{Key}={packetSendRate}";
        var index = lines.FindIndex(line => Rate(line) is not null);
        if (index >= 0)
        {
            lines[index] = setting;
        }
        else
        {
            var section = lines.FindIndex(line => line.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase));
            if (section >= 0) lines.Insert(section + 1, setting);
            else lines.AddRange([Section, setting]);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, lines);
    }

    /// <summary>The rate a <c>PacketSendRate=</c> line sets, else null.</summary>
    private static double? Rate(string line)
    {
        var parts = line.Split(['='], 2);
        return parts.Length == 2 && parts[0].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate)
            ? rate : null;
    }
}
