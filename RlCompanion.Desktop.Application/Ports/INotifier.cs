namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Shows the player small, discreet messages around match results.</summary>
public interface INotifier
{
    /// <summary>
    /// The code is one of NotificationCodes; match carries scores only for match messages.
    /// </summary>
    Task NotifyAsync(string code, CancellationToken cancellationToken, MatchOutcome? match = null);
}
