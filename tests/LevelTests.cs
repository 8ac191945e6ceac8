/*
 * Drives level 1 in xUnit tests of the shared "Game" collection: the main menu opens, the server
 * starts on Server.PORT, the loading screen loads the level and three frames run, after which the
 * player is acted on only through PlayerInput. Act sends one action and runs one frame, Look
 * either turns the view or reads an object's material, and checks read transforms, material ints,
 * captured log text and the input map. The last test skips the level and sends a position update
 * through the server's UDP listener from one loopback joiner to another.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The level, loaded as the host's Start loads it, the player driven through PlayerInput.
[Collection("Game")]
public class LevelTests : IDisposable
{
	/// <summary>
	/// Filled by StartLevel; the loading-screen and networking tests never call it and leave both
	/// null.
	/// </summary>
	PlayerController player;
	PlayerInput input;

	/// <summary>
	/// Three frames are enough for the load to finish, as the loading-screen test checks, after
	/// which the player comes from PlayerController's static Transform.
	/// </summary>
	void StartLevel()
	{
		Stage.OpenMainMenu();
		NetworkManager.StartServer(Server.PORT);
		LoadingScreen.LoadScene(Lobby.LobbyRoom.level1, "Starting game");
		Stage.Frames(3);
		player = PlayerController.Transform.GetComponent<PlayerController>();
		input = player.GetComponent<PlayerInput>();
	}

	/// <summary>
	/// xUnit builds a new instance for each test and disposes it afterwards, so every test ends by
	/// reopening the main menu scene.
	/// </summary>
	public void Dispose() => Stage.Open("MainMenu_1");

	/// <summary>
	/// Perform returns false for an action outside the current map, so the assert fails naming the
	/// action and the map; the frame lets the game react before the test checks.
	/// </summary>
	void Act(string action, object value = null)
	{
		Assert.True(input.Perform(action, value), action + " in " + input.currentActionMap);
		Stage.Frames(1);
	}

	/// <summary>
	/// Each turn sends x for one frame, then sets CameraMove back to zero without a frame; the text
	/// logged over all turns is returned, so Look(10, 3) is three frames each given 10.
	/// </summary>
	string Look(float x, int times = 1) => Stage.Log(() =>
	{
		for (int i = 0; i < times; i++)
		{
			Act("CameraMove", new Vector2(x, 0));
			input.Perform("CameraMove", Vector2.zero);
		}
	});

	static GameObject Named(string name) => Engine.Objects(true).First(g => g.name == name);
	/// <summary>
	/// Overloaded by argument type: a number turns the view, a name reads the first material of
	/// that object's Interactable renderer, whose ints "highlight" and "canInteract" the tests
	/// check. First in Named throws if no object has the name.
	/// </summary>
	static Material Look(string name) => Named(name).GetComponent<Interactable>()._renderer.materials[0];

	/// <summary>
	/// Checks the panel between the load call and the frames: its first child shows the text passed
	/// to LoadScene, and after three frames it is hidden, GameManager and Padlock exist and the
	/// Lobby is gone.
	/// </summary>
	[Fact]
	public void LoadingScreenShowsUntilTheWholeBundleIsLoaded()
	{
		Stage.OpenMainMenu();
		NetworkManager.StartServer(Server.PORT);
		LoadingScreen.LoadScene(Lobby.LobbyRoom.level1, "Starting game");
		GameObject panel = Stage.Find<LoadingScreen>().transform.GetChild(0).gameObject;
		Assert.True(panel.activeSelf);
		Assert.Equal("Starting game", panel.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text);
		Stage.Frames(3);
		Assert.False(panel.activeSelf);
		Assert.NotNull(Stage.Find<GameManager>());
		Assert.NotNull(Stage.Find<Padlock>());
		Assert.Null(Stage.Find<Lobby>());
	}

	[Fact]
	public void PlayerWalksAlongFacingAndLooksWithinClamp()
	{
		StartLevel();
		// Turning by 90 sets the body's yaw to 90 degrees and leaves the arms' local rotation with
		// a negative y component.
		Look(90);
		Assert.Equal(90, player.transform.rotation.eulerAngles.y, 1);
		Assert.True(Named("Arms").transform.localRotation.y < 0);
		// Forward after that turn is +x: over 60 frames (one in Act, then 59) the player reaches x
		// 1.5, about 0.025 a frame on average, with z held at 0.
		Act("Move", new Vector2(0, 1));
		Stage.Frames(59);
		Assert.Equal(1.5f, player.transform.position.x, 1);
		Assert.Equal(0, player.transform.position.z, 3);
		// An upward pull of 200 in one frame stops the pitch at 280 degrees, that is -80 wrapped
		// into 0 to 360.
		Act("CameraMove", new Vector2(0, 200));
		Assert.Equal(280, player.cam.transform.localEulerAngles.x, 1);
	}

	[Fact]
	public void TorchSwitchesAndPauseFreesTheCursor()
	{
		StartLevel();
		bool torch = player.torch.enabled;
		Act("Use");
		Assert.NotEqual(torch, player.torch.enabled);
		// Pause shows the menu, frees the cursor and switches to the "UI" map, where Move is
		// refused, so Move goes through Perform rather than Act; Unpause restores the lock and the
		// "Moving" map.
		Act("Pause");
		Assert.True(GameManager.PauseMenu.gameObject.activeSelf);
		Assert.Equal(CursorLockMode.None, Cursor.lockState);
		Assert.Equal("UI", input.currentActionMap);
		Assert.False(input.Perform("Move", new Vector2(0, 1)));
		Act("Unpause");
		Assert.False(GameManager.PauseMenu.gameObject.activeSelf);
		Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
		Assert.Equal("Moving", input.currentActionMap);
	}

	[Fact]
	public void HighlightPickUpAndDropWithCooldown()
	{
		StartLevel();
		// At the start the view is on the padlock; a quarter turn moves the highlight to the box.
		Assert.Equal(1, Look("Padlock").GetInt("highlight"));
		Look(90);
		Assert.Equal(0, Look("Padlock").GetInt("highlight"));
		Assert.Equal(1, Look("Box").GetInt("highlight"));

		// Interact puts the box in the left hand, kinematic and not interactable; turned back, the
		// padlock is highlighted but canInteract is 0 while the box is held.
		Act("Interact");
		Holdable box = Stage.Find<Holdable>();
		Assert.Same(player.leftHand, box.transform.parent);
		Assert.True(box.GetComponent<Rigidbody>().isKinematic);
		Assert.False(box.GetComponent<Interactable>().isInteractable);
		Look(-90);
		Assert.Equal(1, Look("Padlock").GetInt("highlight"));
		Assert.Equal(0, Look("Padlock").GetInt("canInteract"));

		// The drop is sent without a frame, so the camera has not moved since ahead was taken: the
		// box lands one unit along the camera's forward with z velocity 2.25, stays uninteractable
		// for at least 6 frames and is interactable again by 18.
		Act("Move", new Vector2(0, 1));
		Vector3 ahead = player.cam.transform.position + player.cam.transform.forward;
		input.Perform("Interact");
		Assert.Null(box.transform.parent);
		Assert.Equal(0, Vector3.Distance(ahead, box.transform.position), 3);
		Assert.Equal(2.25f, box.GetComponent<Rigidbody>().velocity.z, 2);
		Stage.Frames(6);
		Assert.False(box.GetComponent<Interactable>().isInteractable);
		Stage.Frames(12);
		Assert.True(box.GetComponent<Interactable>().isInteractable);
	}

	[Fact]
	public void PadlockSolvesAlternatingTurnsAndResetsOnAWrongOne()
	{
		StartLevel();
		// Two Interacts leave the player Moving and the third switches input to the Lockpicking
		// map.
		Act("Interact");
		Act("Interact");
		Assert.Equal(PlayerController.State.Moving, player.state);
		Act("Interact");
		Assert.Equal("Lockpicking", input.currentActionMap);

		// The turns trace the lock: three of 10 log step 1/3, a fourth logs "Reset lock", eleven
		// of 0.5 do not, seven more of 10 log no step, one more logs 1/3 again, six of -10 reach
		// 2/3 and five of 10 reach 3/3 and "Unlock!".
		Assert.Contains("Unlock step: 1/3", Look(10, 3));
		Assert.Contains("Reset lock", Look(10));
		Assert.DoesNotContain("Reset lock", Look(0.5f, 11));
		Assert.DoesNotContain("Unlock step", Look(10, 7));
		Assert.Contains("Unlock step: 1/3", Look(10));
		Assert.Contains("Unlock step: 2/3", Look(-10, 6));
		string last = Look(10, 5);
		Assert.Contains("Unlock step: 3/3", last);
		Assert.Contains("Unlock!", last);
		// After unlocking the player is back to Moving and the padlock can no longer be interacted
		// with, so a further Interact leaves the state as it is.
		Assert.Equal(PlayerController.State.Moving, player.state);
		Assert.False(Stage.Find<Padlock>().GetComponent<Interactable>().isInteractable);
		Act("Interact");
		Assert.Equal(PlayerController.State.Moving, player.state);
	}

	[Fact]
	public void HostPassesAJoinersMovementOnWithItsType()
	{
		Stage.OpenMainMenu();
		NetworkManager.StartServer(Server.PORT);
		Lobby.LobbyRoom.Enter("Room");
		Server server = NetworkManager.Server;
		server.StartUDPListenThread();
		// The listener only supplies real sockets for each ClientConnection; port 0 lets the
		// system choose a free one.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		UdpClient[] joiners = { new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)), new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) };
		var connections = new[] { new TcpClient(), new TcpClient() };
		for (int i = 0; i < joiners.Length; i++)
		{
			connections[i].Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
			var player = new Player("Joiner", 101 + i);
			var avatar = new GameObject("Avatar");
			avatar.SetActive(false);
			player.SetNetworkPlayer(avatar.AddComponent<NetworkPlayerController>());
			// Each fake joiner, ids 101 and 102 with an inactive avatar, is keyed by its UDP local
			// endpoint, the source address of what it sends.
			server.Clients.Add(joiners[i].Client.LocalEndPoint, new ClientConnection(listener.AcceptSocket(), server, player));
		}

		// A PositionRotationUpdate for 101 (type, id, position, forward) goes from joiners[0] to
		// the server's port; the test waits until joiners[1] has a datagram and reads back type,
		// id and position, so the host passes it on with the type still first.
		var writer = new NetworkWriter();
		writer.Write((int)MessageType.PositionRotationUpdate);
		writer.Write(101);
		writer.Write(new Vector3(1, 2, 3));
		writer.Write(Vector3.forward);
		joiners[0].Send(writer.AsArray(), writer.Length, new IPEndPoint(IPAddress.Loopback, Server.PORT));
		Stage.Until(() => joiners[1].Available > 0);

		IPEndPoint from = null;
		var reader = new NetworkReader(joiners[1].Receive(ref from), writer.Length);
		Assert.Equal((int)MessageType.PositionRotationUpdate, reader.ReadInt32());
		Assert.Equal(101, reader.ReadInt32());
		Assert.Equal(new Vector3(1, 2, 3), reader.ReadVector3());
		NetworkManager.CloseConnections();
		listener.Stop();
	}
}
