namespace RlCompanion.Desktop.Domain;

/// <summary>
/// Puts each parsed match into one of three buckets before anything uploads.
/// The linked account's uid has to appear among the match's players, compared
/// by the primary id the match carries, never by display name.
/// </summary>
public static class AccountGuard
{
    /// <summary>
    /// The share of the linked account's rating observations a match must
    /// exceed before it counts as the account's own.
    /// </summary>
    public const double RequiredTargetShare = 0.5;

    /// <summary>
    /// Buckets one game for the linked account.
    /// </summary>
    /// <param name="linkedAccount">
    /// The account in force when the match ended; null when nothing was
    /// linked then, which yields <see cref="MatchOwnership.Unknown"/>.
    /// </param>
    /// <param name="players">The game's scoreboard, as the game wrote it.</param>
    /// <param name="linkedTargetShare">
    /// The share of this game's rating observations that resolved to the
    /// linked account, 0 to 1. Anything at or below
    /// <see cref="RequiredTargetShare"/> is not treated as linked.
    /// </param>
    public static MatchOwnership Classify(
        PlayerId? linkedAccount,
        IReadOnlyList<MatchPlayer> players,
        double linkedTargetShare)
    {
        // A null account short-circuits before the roster is read, so an empty scoreboard still
        // yields Unknown here.
        if (linkedAccount is not PlayerId linked)
        {
            return MatchOwnership.Unknown;
        }

        // Entries whose id will not parse never match, and an empty roster leaves no match, so
        // either case falls to OtherAccount. Equality covers both platform and uid.
        if (!players.Any(p => PlayerId.TryParse(p.PrimaryId, out var id) && id == linked))
        {
            // This wins over the share test: a high share with the uid absent still buckets as
            // another account.
            return MatchOwnership.OtherAccount;
        }

        // The roster test above only says the account was in the game; this
        // asks whether the observed numbers belong to the account. The
        // comparison is strict, so an even split stays unknown.
        return linkedTargetShare > RequiredTargetShare
            ? MatchOwnership.Linked
            : MatchOwnership.Unknown;
    }
}
