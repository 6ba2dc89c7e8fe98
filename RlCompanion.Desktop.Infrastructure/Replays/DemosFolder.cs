/*
 * Lists the replay files in one folder. The default folder is "Demos", placed two directory levels
 * above the launch log's default file path.
 */
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Infrastructure.LaunchLog;

namespace RlCompanion.Desktop.Infrastructure.Replays;

/// <summary>The game's replay folder, where it saves each <c>.replay</c> file.</summary>
public sealed class DemosFolder(string path) : IReplayFolder
{
    /// <summary><c>TAGame/Demos</c>, beside the launch log's <c>TAGame/Logs</c>.</summary>
    public static string DefaultPath() =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(LaunchLogTailReader.DefaultPath()))!, "Demos");

    /// <summary>
    /// A missing folder gives an empty list. Only files directly in the folder are listed. Each
    /// entry holds the name without its extension, the size and the last write time in UTC.
    /// </summary>
    public IReadOnlyList<ReplayFile> List() =>
        !Directory.Exists(path)
            ? []
            : new DirectoryInfo(path).GetFiles("*.replay")
                .Select(f => new ReplayFile(
                    f.FullName,
                    Path.GetFileNameWithoutExtension(f.Name),
                    f.Length,
                    new DateTimeOffset(f.LastWriteTimeUtc)))
                .ToList();
}
