/*
 * Tests the lobby coroutines, the toggle, the NetworkTest scene, the connection threads and the
 * datagram reader and writer. The facts share the Game collection, so they run one at a time
 * against the lobby process that Stage starts. Each fact pumps engine frames with Stage.Until
 * while it waits on coroutines or sockets.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The lobby's coroutines, the toggle, the NetworkTest scene, a peer outside the LAN and the wire format,
// through the game's own classes on the stand-in engine.
[Collection("Game")]
public class PartsTests : IDisposable
{
	/// <summary>
	/// Runs after each fact. Stage.Open first closes any NetworkManager's connections, so sockets
	/// from one fact don't carry into the next.
	/// </summary>
	public void Dispose() => Stage.Open("MainMenu_1");

	[Fact]
	public void LobbyCoroutinesPublishListAndCountARoom()
	{
		Stage.OpenMainMenu();
		Lobby lobby = Stage.Find<Lobby>();
		// An eight-character random suffix keeps the room name unique, because one lobby process
		// serves every fact in the collection.
		string room = "Room" + Guid.NewGuid().ToString("N").Substring(0, 8);
		// Starts a callback-style coroutine, pumps frames until its callback fires and returns the
		// value it was given; if the callback never fires, Until fails the fact after ten seconds.
		T Run<T>(Func<Action<T>, IEnumerator> coroutine)
		{
			T result = default;
			bool done = false;
			lobby.StartCoroutine(coroutine(value => { result = value; done = true; }));
			Stage.Until(() => done);
			return result;
		}

		Assert.True(Run<bool>(done => Lobby.IECreateRoom(room, Server.PORT, done)));
		// Each pass counts before it joins, so the counts read 1, 2 and 3; after three joins the
		// room holds 4 and a fifth entry is refused.
		for (int players = 1; players < 4; players++)
		{
			Assert.Equal(players, Run<int>(done => Lobby.IECountPlayers(room, done)));
			Assert.True(Run<bool>(done => Lobby.IEEnterRoom(room, 50001, done)));
		}
		Assert.Equal(4, Run<int>(done => Lobby.IECountPlayers(room, done)));
		Assert.False(Run<bool>(done => Lobby.IEEnterRoom(room, 50001, done)));
		// Splitting on <|> gives three entries, one fewer than the count of four.
		Assert.Equal(3, Run<string>(done => Lobby.IEGetPlayers(room, done)).Split(new[] { "<|>" }, StringSplitOptions.RemoveEmptyEntries).Length);

		Lobby.RefreshLobbyList();
		// Entries only appear over later frames, so the wait ends when one shows this room's name.
		Stage.Until(() => Stage.Find<LobbyEntry>() != null && Stage.Find<LobbyEntry>().roomNameText.text == room);
		Assert.Equal("4/4", Stage.Find<LobbyEntry>().playerCount.text);
	}

	[Fact]
	public void ToggleFlipsOnClickAndShowsHoverColours()
	{
		Stage.Open("MainMenu_1");
		CustomToggle toggle = Stage.Find<CustomToggle>();
		Image image = toggle.GetComponent<Image>();
		// A click while the pointer is still over the toggle turns it on and shows the on hover
		// colour; leaving then shows the plain on colour.
		Assert.Equal("Off", toggle.targetText.text);
		toggle.OnPointerEnter(new PointerEventData());
		Assert.Equal(toggle.hoverOffColor, image.color);
		((IPointerClickHandler)toggle).OnPointerClick(new PointerEventData());
		Assert.Equal("On", toggle.targetText.text);
		Assert.Equal(toggle.hoverOnColor, image.color);
		toggle.OnPointerEnter(new PointerEventData());
		Assert.Equal(toggle.hoverOnColor, image.color);
		toggle.OnPointerExit(new PointerEventData());
		Assert.Equal(toggle.onColor, image.color);
	}

	[Fact]
	public void NetworkTestSceneDecodesSamplesAndShowsWhatItIsSent()
	{
		// Captures the console while the scene loads, so these lines are what the scene prints
		// while it decodes its samples.
		string log = Stage.Log(() => Stage.Open("NetworkTest"));
		Assert.Contains("[CLIENT] Server confirmed connection", log);
		Assert.Contains("My ID is: 100", log);
		Assert.Contains("Player Connected: ServerPlayerName", log);

		NetworkTest test = Stage.Find<NetworkTest>();
		// The 300 ms sleep gives the listener time to start before the message is sent.
		test.portInput.text = Stage.FreePort().ToString();
		test.ipInput.text = NetworkManager.GetLANIP().ToString();
		test.StartListening();
		System.Threading.Thread.Sleep(300);
		test.messageInput.text = "hello there";
		test.SendMessage();
		Stage.Until(() => test.messageBoard.text == "[] hello there\n[] hello there\n");
		Application.Quit();
	}

	[Fact]
	public void ConnectionThreadsReachAPeerOutsideTheLanFromTheListenedEndPoint()
	{
		Stage.OpenMainMenu();
		var peer = new TcpListener(IPAddress.Loopback, 0);
		peer.Start();
		byte[] answer = null;
		NetworkManager.StartConnectionThreads(new IPEndPoint(NetworkManager.GetLANIP(), Stage.FreePort()), (IPEndPoint)peer.LocalEndpoint, new byte[] { 1 }, (socket, message) => answer = message);
		// Waits for the threads to dial the peer. The joiner reads the one-byte payload and
		// answers, and it stays open inside the using block until the callback stores the answer.
		Stage.Until(peer.Pending);
		using (Socket joiner = peer.AcceptSocket())
		{
			joiner.Receive(new byte[1]);
			joiner.Send(new byte[] { 2 });
			Stage.Until(() => answer != null);
		}
		Assert.Equal(new byte[] { 2 }, answer);
		NetworkManager.CloseConnectionThreads();
		peer.Stop();
	}

	[Fact]
	public void DatagramsReadAsTheyAreWritten()
	{
		var writer = new NetworkWriter();
		writer.WriteDatagram_ServerConnectionConfirmation(101, 50002);
		writer.WriteDatagram_ServerConnection(100, "Hosty");
		writer.WriteDatagram_ClientConnection("Joe");
		writer.WriteDatagram_ClientDisconnection();
		writer.WriteDatagram_ServerDisconnection(102);
		writer.Write((int)GameMessages.GameStart);
		writer.Write(1.5f);
		writer.WriteUDPDatagram_Movement(new Vector3(1, 2, 3), Vector3.forward);
		var reader = new NetworkReader(writer.AsArray(), writer.Length);
		// These seven ints span the confirmation and the server-connection header; 101, 50002 and
		// 100 come back as they were written.
		Assert.Equal(new[] { 1, 0, 101, 50002, 1, 1, 100 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
		Assert.Equal("Hosty", reader.ReadString());
		Assert.Equal("Joe", reader.ReadString());
		Assert.Equal(new[] { 0, 0, 102, 2 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
		Assert.Equal(1.5f, reader.ReadFloat());
		// The movement datagram opens with two ints, the second being NetworkManager.MyID.
		Assert.Equal(new[] { 1, NetworkManager.MyID }, new[] { reader.ReadInt32(), reader.ReadInt32() });
		Assert.Equal(new Vector3(1, 2, 3), reader.ReadVector3());
		Assert.Equal(Vector3.forward, reader.ReadVector3());
		// A Length of 0 here shows the reads used up everything that was written.
		Assert.Equal(0, reader.Length);
	}

	[Fact]
	public void MovementDatagramCarriesAPositionToAnotherObject()
	{
		NetworkObject from = new GameObject("From").AddComponent<NetworkObject>(), to = new GameObject("To").AddComponent<NetworkObject>();
		from.transform.position = new Vector3(4, 5, 6);
		var writer = new NetworkWriter();
		MovementDatagram.Pack(from, writer);
		MovementDatagram.Unpack(to, new NetworkReader(writer.AsArray(), writer.Length));
		Assert.Equal(new Vector3(4, 5, 6), to.transform.position);
	}
}
