using System.Threading.Tasks;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Infrastructure;
using RlCompanion.Desktop.Infrastructure.Backend;
using RlCompanion.Desktop.Infrastructure.Storage;
using RlCompanion.Desktop.Infrastructure.StatsApi;

namespace RlCompanion.Desktop.App;

/// <summary>
/// The native client's services, handed to the bridge that serves the web UI.
/// </summary>
internal sealed record ClientServices(
	ClientSettings Settings,
	SqliteLocalStore Store,
	ClientSession Session,
	GameCollector Collector,
	StatsApiConfig StatsApi,
	Preferences Preferences,
	OverlayPreview OverlayPreview,
	string OverlayUrl,
	Updater Updater
);

/// <summary>
/// Backing object for the web app's <c>native</c> channel. The page sends a message and,
/// where a reply is expected, gets it back by <c>requestId</c>; the client's state is pushed
/// to the page as a <c>state</c> message.
/// </summary>
internal sealed class ClientBridge
{
	/// <summary>
	/// Web defaults give camelCase names and case-insensitive reading, which match the property
	/// names the page uses.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(
		System.Text.Json.JsonSerializerDefaults.Web
	);

	private ClientServices services;
	private MainWindow window;

	public ClientBridge(ClientServices services, MainWindow window)
	{
		this.services = services;
		this.window = window;
	}

	public async Task HandleAsync(string json)
	{
		System.Text.Json.Nodes.JsonNode? message;
		try
		{
			message = System.Text.Json.Nodes.JsonNode.Parse(json);
		}
		catch (System.Text.Json.JsonException)
		{
			return;
		}
		// A body that is not JSON is dropped in the catch above; an unknown or missing "type"
		// falls through the switch and does nothing, so no reply is sent and the page must not
		// wait on one.
		switch (message?["type"]?.GetValue<string>())
		{
			case "ready":
				PushState();
				break;
			case "ui.reload":
				window.LoadUi();
				break;
			case "window":
				window.RunWindowAction(message["action"]?.GetValue<string>());
				break;
			case "session.set":
				if (
					message["accessToken"]?.GetValue<string>() is { } access
					&& message["refreshToken"]?.GetValue<string>() is { } refresh
				)
				{
					services.Session.Set(access, refresh);
					// New credentials: try the upload right away.
					services.Collector.RequestSync();
				}
				break;
			case "session.refresh":
				// The page asks for a fresh access token; the session handles the refresh and
				// the answer goes back under the caller's request id.
				{
					string? staleToken = message["staleAccessToken"]?.GetValue<string>();
					string? reqId = message["requestId"]?.GetValue<string>();
					// The reply is posted even when the refresh yields null, so the page always
					// gets an answer for its request id; a null access token in it means no fresh
					// token came back.
					string? fresh = await services.Session.RefreshAsync(staleToken, CancellationToken.None);
					window.Post(
						new
						{
							type = "session.refreshed",
							requestId = reqId,
							accessToken = fresh,
						}
					);
				}
				break;
			case "session.clear":
				services.Session.Clear();
				// Signing out also drops the linked account, so the next session does not upload
				// under the previous link.
				await services.Store.SetLinkedAccountAsync(null, CancellationToken.None);
				break;
			case "account.set":
				// Store the new link (or clear it when the id doesn't parse) and sync now.
				{
					// The link is cleared when "primaryId" is missing or does not parse, never
					// left at its old value.
					PlayerId? linked = PlayerId.TryParse(
						message["primaryId"]?.GetValue<string>(),
						out PlayerId primaryId
					)
						? primaryId
						: null;
					await services.Store.SetLinkedAccountAsync(linked, CancellationToken.None);
					services.Collector.RequestSync();
				}
				break;
			case "statsApi.enable":
				// The 30 is passed straight to Enable; state is pushed right after so the page
				// sees the new enabled flag.
				services.StatsApi.Enable(30);
				PushState();
				break;
			case "settings.set":
				{
					// Only the fields present in the message change; every other preference keeps
					// its value. GetValue throws if a present field has the wrong JSON type.
					if (message["autostart"]?.GetValue<bool>() is { } autostart)
					{
						services.Preferences.StartWithWindows = autostart;
					}
					if (message["notifications"]?.GetValue<bool>() is { } notifications)
					{
						services.Preferences.Notifications = notifications;
					}
					if (message["gameOverlay"] is System.Text.Json.Nodes.JsonObject gameOverlay)
					{
						// Each overlay merges the sent object into the current config, limited to
						// the items allowed for that overlay.
						services.Preferences.GameOverlay = services.Preferences.GameOverlay.With(
							gameOverlay,
							OverlayConfig.GameItems
						);
					}
					if (message["obsOverlay"] is System.Text.Json.Nodes.JsonObject obsOverlay)
					{
						services.Preferences.ObsOverlay = services.Preferences.ObsOverlay.With(
							obsOverlay,
							OverlayConfig.ObsItems
						);
					}
					if (message["mainPlaylist"]?.GetValue<string>() is { } main)
					{
						services.Preferences.MainPlaylist = main;
					}
					if (message["language"]?.GetValue<string>() is { } language)
					{
						services.Preferences.Language = language;
					}
					// The page sees the stored preferences only through this push, so it follows
					// every change.
					PushState();
					break;
				}
			case "gameOverlay.preview":
				services.OverlayPreview.Request();
				break;
			case "update.restart":
				services.Updater.RestartNow();
				break;
			case "sync.request":
				// User asked for an immediate upload.
				services.Collector.RequestSync();
				break;
			case "recording.setPaused":
				services.Collector.SetPaused(
					message["paused"]?.GetValue<bool>() ?? false
				);
				break;
		}
	}

	public void PushState()
	{
		CollectorStatus status = services.Collector.Status;
		window.Post(
			new
			{
				type = "state",
				paused = status.Paused,
				statsApiConnected = status.StatsApiConnected,
				primaryId = status.LocalPrimaryId,
				statsApiEnabled = services.StatsApi.IsEnabled(),
				maximized = window.WindowState == System.Windows.Forms.FormWindowState.Maximized,
				accessToken = services.Session.AccessToken,
				lastMatchId = status.LastMatch?.Match.MatchGuid,
				lastSyncAt = status.LastSyncAt,
				autostart = services.Preferences.StartWithWindows,
				notifications = services.Preferences.Notifications,
				gameOverlay = services.Preferences.GameOverlay,
				obsOverlay = services.Preferences.ObsOverlay,
				overlayUrl = services.OverlayUrl,
				language = services.Preferences.Language,
				mainPlaylist = services.Preferences.MainPlaylist,
				// The product version without any "+<suffix>" build metadata.
				appVersion = System.Windows.Forms.Application.ProductVersion.Split('+')[0],
				// A version already downloaded and waiting for a restart.
				updatePending = services.Updater.PendingVersion,
			}
		);
	}

	public static string Serialize(object message)
	{
		return System.Text.Json.JsonSerializer.Serialize(message, JsonOptions);
	}
}
