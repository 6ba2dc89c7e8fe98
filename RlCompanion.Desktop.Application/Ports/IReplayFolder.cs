namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Enumerates the replay folder read-only, for the replay uploader's scan pass.</summary>
public interface IReplayFolder
{
    /// <summary>Every completed replay file, without opening it.</summary>
    IReadOnlyList<ReplayFile> List();
}
