namespace RlCompanion.Desktop.Domain;

/// <summary>
/// Which account platform a uid belongs to, as read from the scoreboard's
/// own id string — "STEAM|…", "EPIC|…", "XboxOne|…", "PS4|…".
/// </summary>
public enum Platform
{
    Steam = 0,
    Epic = 1,
    /// <summary>The consoles, and any other label the id carries.</summary>
    Other = 2,
}

/// <summary>
/// A player identity as the game reports it: label and number in one string.
/// </summary>
/// <remarks>
/// Bare uids can collide across platforms, so the label travels with the number
/// and both take part in equality.
/// </remarks>
public readonly record struct PlayerId(Platform Platform, string Uid)
{
    /// <summary>
    /// Returns false when the string will not parse, so a comparison against
    /// it fails quietly instead of throwing.
    /// </summary>
    public static bool TryParse(string primaryId, out PlayerId playerId)
    {
        // Callers get the default value whenever this returns false, so it must not be used then.
        playerId = default;
        if (string.IsNullOrWhiteSpace(primaryId))
        {
            return false;
        }

        // Anything past the second segment is dropped, so "STEAM|1|x" parses the same as
        // "STEAM|1".
        var parts = primaryId.Split('|');
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1]))
        {
            return false;
        }

        // Case-insensitive, so "Steam|1" and "STEAM|1" are equal ids; every console label shares
        // Other and relies on the uid to differ.
        var platform = parts[0].ToUpperInvariant() switch
        {
            "STEAM" => Platform.Steam,
            "EPIC" => Platform.Epic,
            _ => Platform.Other,
        };
        // The uid is kept with its original case and spacing, so equality on it is exact.
        playerId = new PlayerId(platform, parts[1]);
        return true;
    }
}
