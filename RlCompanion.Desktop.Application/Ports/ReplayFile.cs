namespace RlCompanion.Desktop.Application.Ports;

/// <summary>
/// One replay file known to the user's replay folder, enough to ask the backend
/// whether a ball chasing analysis exists already.
/// </summary>
/// <param name="Path">The file path on disk.</param>
/// <param name="Name">The file name without the <c>.replay</c> extension.</param>
/// <param name="SizeBytes">The file size in bytes.</param>
/// <param name="ModifiedAt">When the file was last written.</param>
public sealed record ReplayFile(string Path, string Name, long SizeBytes, DateTimeOffset ModifiedAt);
