namespace RlCompanion.Desktop.Domain;

/// <summary>
/// Whose game a finished match turned out to be (see <see cref="AccountGuard"/>).
/// </summary>
public enum MatchOwnership
{
    /// <summary>Contains the linked account's uid and its observations agree.</summary>
    Linked = 0,

    /// <summary>The scoreboard does not contain the linked account's uid.</summary>
    OtherAccount = 1,

    /// <summary>
    /// No account was linked, or the observations do not clearly belong to the
    /// linked account.
    /// </summary>
    Unknown = 2,
}
