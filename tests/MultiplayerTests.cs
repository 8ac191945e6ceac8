using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

// A host and a joiner, each a window of the example, against their own lobby stand-in.
[Collection("Game")]
public class MultiplayerTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own lobby.
	/// </summary>
	readonly int lobbyPort = Stage.StartLobby();
	readonly List<Window> windows = new List<Window>();

	Window Open(int? lobby = null)
	{
		var window = new Window(lobby ?? lobbyPort);
		windows.Add(window);
		return window;
	}

	public void Dispose() => windows.ForEach(w => w.Dispose());

	(Window host, Window joiner) JoinedRoom()
	{
		// The host names itself Hosty and creates room Beta; the joiner refreshes, waits and
		// joins, and the Expects follow the handshake: the host's "Created server", the joiner's
		// loading screen, the host's confirmation, then the joiner seeing Hosty.
		Window host = Open(), joiner = Open();
		host.Say("type PlayerName Hosty", "type RoomName Beta", "click Create");
		host.Expect("Created server");
		joiner.Say("type PlayerName Joe", "click Refresh", "wait 1", "click Join");
		joiner.Expect("[Loading screen] Joining Lobby...");
		host.Expect("Sent connection confirmation");
		joiner.Expect("Player Connected: Hosty");
		return (host, joiner);
	}

	[Fact]
	public void CreatedRoomIsListedAndPolled()
	{
		// Against a port with no lobby, creating fails with a message carrying no exception text
		// and the loading screen is hidden again.
		Window offline = Open(Stage.FreePort());
		offline.Say("type RoomName Gamma", "click Create");
		Assert.DoesNotContain("Exception", offline.Expect("Couldn't create lobby"));
		offline.Expect("[Loading screen hidden]");

		Window host = Open(), other = Open();
		// Before any room exists the other window lists no entries, and Create without a typed
		// room name opens no room.
		Assert.DoesNotContain("EntryName", other.Show());
		host.Say("click Create");
		Assert.DoesNotContain("RoomTitle", host.Show());

		host.Say("type RoomName Alpha", "click Create");
		host.Expect("[Published Lobby]");
		host.Expect("[Loading screen hidden]");
		string room = host.Show();
		Assert.Contains("RoomTitle: \"Alpha\"", room);
		// With no name typed the host shows as Peter, and its Start is enabled, since the line
		// ends right after "button", unlike the joiner's "(disabled)".
		Assert.Contains("PlayerName: \"Peter\"", room);
		Assert.Contains("Start: button\n", room.Replace("\r", ""));
		host.Expect("RESULT:", 8);

		// After a refresh the other window lists Alpha with one of four places taken; Quit then
		// ends that window.
		other.Say("click Refresh", "wait 1");
		string list = other.Show();
		Assert.Contains("EntryName: \"Alpha\"", list);
		Assert.Contains("EntryPlayers: \"1/4\"", list);

		other.Say("click Quit");
		other.ExpectExit();
	}

	[Fact]
	public void JoinerJoinsLeavesRejoinsAndDropsOut()
	{
		(Window host, Window joiner) = JoinedRoom();
		// Each side lists the other's name, the joiner's Start is disabled and its loading text is
		// gone.
		Assert.Contains("PlayerName: \"Joe\"", host.Show());
		string room = joiner.Show();
		Assert.Contains("PlayerName: \"Hosty\"", room);
		Assert.Contains("Start: button (disabled)", room);
		Assert.DoesNotContain("Joining Lobby", room);

		// Leaving removes Joe from the host's room and takes the joiner out of the room view.
		joiner.Say("click Leave");
		joiner.Expect("[Deleted player entry]");
		host.Expect("[Client Disconnected]");
		Assert.DoesNotContain("Joe", host.Show());
		Assert.DoesNotContain("RoomTitle", joiner.Show());

		// Rejoining after a leave goes through the same confirmation; the second RESULT output
		// after it must not contain NEW PLAYER.
		joiner.Say("click Refresh", "wait 1", "click Join");
		host.Expect("Sent connection confirmation");
		joiner.Expect("Player Connected: Hosty");
		host.Expect("RESULT:", 8);
		Assert.DoesNotContain("NEW PLAYER", host.Expect("RESULT:", 8));

		// Closing the joiner's window without Leave still drops Joe from the host's room within
		// one wait.
		joiner.Dispose();
		host.Say("wait 1");
		Assert.DoesNotContain("Joe", host.Show());
	}

	[Fact]
	public async Task FullRoomIsRefused()
	{
		// UseProxy off sends these setup posts straight to the loopback lobby even when a proxy is
		// set in the environment.
		using (var lobby = new HttpClient(new HttpClientHandler { UseProxy = false }))
		{
			// One lobby row and three player rows for "Full", each post answered "1"; the list
			// then shows 4/4, the lobby's own row counted with the three players, and joining is
			// refused with the menu left as it was.
			foreach (string sql in new[] { "INSERT INTO Lobbies VALUES ('Full', '127.0.0.9', '127.0.0.9', 50100)", "INSERT INTO Players VALUES ('Full', '1.0.0.1', '1.0.0.1', 50001)", "INSERT INTO Players VALUES ('Full', '1.0.0.2', '1.0.0.2', 50002)", "INSERT INTO Players VALUES ('Full', '1.0.0.3', '1.0.0.3', 50003)" })
			{
				var form = new MultipartFormDataContent { { new StringContent(sql), "sql" } };
				HttpResponseMessage answer = await lobby.PostAsync($"http://127.0.0.1:{lobbyPort}/SetLobbyEntries.php", form);
				Assert.Equal("1", await answer.Content.ReadAsStringAsync());
			}
		}
		Window joiner = Open();
		joiner.Say("wait 1");
		Assert.Contains("EntryPlayers: \"4/4\"", joiner.Show());
		joiner.Say("click Join");
		joiner.Expect("Couldn't join");
		string menu = joiner.Show();
		Assert.DoesNotContain("Joining Lobby", menu);
		Assert.DoesNotContain("RoomTitle", menu);
	}

	[Fact]
	public void HostLeavingRoomKicksJoiner()
	{
		(Window host, Window joiner) = JoinedRoom();
		host.Say("click Leave");
		host.Expect("[Deleted Lobby]");
		// The joiner's disconnection message must not report length 0; it then deletes its own
		// entry and both windows leave the room view.
		Assert.DoesNotContain("Length: 0", joiner.Expect("[MSG] Disconnection"));
		joiner.Expect("[Deleted player entry]");
		Assert.DoesNotContain("RoomTitle", joiner.Show());
		Assert.DoesNotContain("RoomTitle", host.Show());
	}

	[Fact]
	public void GameStartsSyncsMovesAndEndsWhenHostQuits()
	{
		(Window host, Window joiner) = JoinedRoom();
		// Start loads Level1_Items on both sides; the host spawns at the origin and the joiner at
		// x 3.
		host.Say("click Start");
		host.Expect("[Loading screen] Starting game");
		joiner.Expect("[Loading screen] Starting game");
		host.Expect("[Engine] Loaded scene Level1_Items");
		joiner.Expect("[Engine] Loaded scene Level1_Items");
		host.Expect("[Loading screen hidden]");
		joiner.Expect("[Loading screen hidden]");
		Assert.Contains("Player(Clone): player Moving at (0.00, 0.00, 0.00)", host.Show());
		Assert.Contains("Player(Clone): player Moving at (3.00, 0.00, 0.00)", joiner.Show());

		// The joiner walks forward then turns 90 and the host walks backward; once both have run
		// to their last wait, the host sees Avatar101 at x 3, z 1.30 to 1.79, facing +x, and the
		// joiner sees Avatar100 at z -1.30 to -1.79 facing +z.
		joiner.Say("move 0 1", "wait 1", "move 0 0", "look 90 0", "wait 1");
		host.Say("move 0 -1", "wait 1", "move 0 0", "wait 2");
		host.Expect("> wait 2");
		joiner.Expect("> wait 1");
		Assert.Matches(@"Avatar101\(Clone\): avatar at \(3\.00, 0\.00, 1\.[3-7]\d\), facing \(1\.00, 0\.00, 0\.00\)", host.Show());
		Assert.Matches(@"Avatar100\(Clone\): avatar at \(0\.00, 0\.00, -1\.[3-7]\d\), facing \(0\.00, 0\.00, 1\.00\), Vertical", joiner.Show());

		// When the host quits, the joiner shows "Leaving game", reloads MainMenu_1 and offers its
		// Create button again.
		host.Say("quit");
		host.ExpectExit();
		joiner.Expect("[Loading screen] Leaving game");
		joiner.Expect("[Engine] Loaded scene MainMenu_1");
		Assert.Contains("Create: button", joiner.Show());
	}
}
