// The example's part of the editor: builds the scenes and prefabs that the Unity project holds, with the
// game's scripts and their fields set as the scenes would set them. Art and sound are blank placeholders.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Scenes
{
	public static readonly Vector3[] SpawnPoints = { new Vector3(0, 0, 0), new Vector3(3, 0, 0), new Vector3(-3, 0, 0), new Vector3(0, 0, -3) };

	public static void Register()
	{
		SceneManager.Register("MainMenu_1", MainMenu);
		SceneManager.Register("Level1", Level);
		SceneManager.Register("Level1_Items", LevelItems);
		SceneManager.Register("NetworkTest", NetworkTestScene);
	}

	static T Add<T>(string name, Component parent) where T : Component
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent?.transform, false);
		return typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
	}

	static void Set(object target, string field, object value)
	{
		target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
	}

	static TextMeshProUGUI Text(string name, Component parent, string text = "")
	{
		TextMeshProUGUI label = Add<TextMeshProUGUI>(name, parent);
		label.text = text;
		return label;
	}

	static Button ButtonOf(string name, Component parent, UnityAction onClick)
	{
		Button button = Add<Button>(name, parent);
		button.onClick.AddListener(onClick);
		return button;
	}

	// Prefabs are kept under an inactive object, so that only their copies run.
	static Transform Prefabs() => Add<Transform>("Prefabs", null).Also(t => t.gameObject.SetActive(false));

	static void MainMenu()
	{
		Transform prefabs = Prefabs();
		Add<NetworkManager>("NetworkManager", null);

		LoadingScreen loading = Add<LoadingScreen>("LoadingScreen", null);
		Set(loading, "loadingText", Text("LoadingText", Add<Transform>("LoadingPanel", loading)));

		Lobby lobby = Add<Lobby>("Lobby", null);
		lobby.input_playerName = Add<InputField>("PlayerName", lobby);
		lobby.input_roomName = Add<InputField>("RoomName", lobby);
		ButtonOf("Create", lobby, lobby.CreateRoom);
		ButtonOf("Refresh", lobby, Lobby.RefreshLobbyList);
		ButtonOf("Quit", lobby, lobby.QuitGame);
		lobby.lobbyContent = Add<Transform>("LobbyList", lobby);

		LobbyEntry entry = Add<LobbyEntry>("LobbyEntry", prefabs);
		entry.roomNameText = Text("EntryName", entry);
		entry.playerCount = Text("EntryPlayers", entry);
		ButtonOf("Join", entry, entry.JoinRoom);
		lobby.lobbyEntryPrefab = entry;

		LobbyRoom room = Add<LobbyRoom>("LobbyRoom", null);
		room.lobbyRoomName = Text("RoomTitle", room);
		room.scrollContent = Add<Transform>("PlayerList", room);
		room.startButton = ButtonOf("Start", room, room.StartGame);
		ButtonOf("Leave", room, room.Exit);
		room.lobbyPlayerPrefab = Add<LobbyPlayer>("LobbyPlayer", prefabs);
		room.lobbyPlayerPrefab.playerName = Text("PlayerName", room.lobbyPlayerPrefab);
		room.level1 = ScriptableObject.CreateInstance<SceneBundle>();
		room.level1.Scenes = new[]
		{
			new SceneBundle.SceneItem { sceneName = "Level1", loadType = SceneBundle.SceneItem.LoadType.Standard },
			new SceneBundle.SceneItem { sceneName = "Level1_Items", loadType = SceneBundle.SceneItem.LoadType.Addative }
		};
		room.gameObject.SetActive(false);
		lobby.lobbyRoom = room;

		CustomToggle toggle = Add<CustomToggle>("Toggle", null);
		toggle.targetText = Text("ToggleText", toggle);
		toggle.targetGraphic = toggle.gameObject.AddComponent<Image>();
		toggle.onText = "On";
		toggle.offText = "Off";
		toggle.onColor = new Color(0, 1, 0);
		toggle.hoverOnColor = new Color(0.5f, 1, 0.5f);
		toggle.offColor = new Color(1, 0, 0);
		toggle.hoverOffColor = new Color(1, 0.5f, 0.5f);
	}

	static void Level()
	{
		Transform prefabs = Prefabs();
		GameManager manager = Add<GameManager>("GameManager", null);
		manager.isOnline = true;

		PlayerController player = Add<PlayerController>("Player", prefabs);
		player.online = true;
		player.walkSpeed = 0.09f;
		player.sensitivity = 60;
		player.cameraVerticalClamp = new Vector2(-80, 80);
		player.gameObject.AddComponent<CharacterController>();
		PlayerInput input = player.gameObject.AddComponent<PlayerInput>();
		input.actionMaps["Moving"] = new[] { "Move", "CameraMove", "Interact", "Use", "Pause" };
		input.actionMaps["Lockpicking"] = new[] { "CameraMove", "Interact", "Pause" };
		input.actionMaps["UI"] = new[] { "Unpause" };
		player.cam = Add<Camera>("Camera", player);
		player.cam.transform.localPosition = new Vector3(0, 1.6f, 0);
		ArmSway arms = Add<ArmSway>("Arms", player.cam);
		arms.transform.localPosition = new Vector3(0, -0.3f, 0.3f);
		arms.controller = player;
		arms.pos_Amount = 0.02f;
		arms.pos_MaxAmount = 0.06f;
		arms.pos_SmoothAmount = 6;
		arms.rot_Amount = 4;
		arms.rot_MaxAmount = 5;
		arms.rot_SmoothAmount = 12;
		player.torch = Add<Light>("Torch", player.cam);
		player.leftHand = Add<Transform>("LeftHand", arms);
		player.leftHand.localPosition = new Vector3(-0.3f, 0, 0.2f);
		Set(manager, "playerControllerPrefab", player);

		var avatars = new NetworkPlayerController[4];
		for (int i = 0; i < avatars.Length; i++)
		{
			NetworkPlayerController avatar = avatars[i] = Add<NetworkPlayerController>("Avatar" + (100 + i), prefabs);
			avatar.followSpeed = 5;
			avatar.rotationSpeed = 10;
			Animator animator = avatar.gameObject.AddComponent<Animator>();
			IKHandler ik = avatar.gameObject.AddComponent<IKHandler>();
			Set(ik, "animator", animator);
			Set(avatar, "animator", animator);
			Set(avatar, "ikHandler", ik);
			Set(avatar, "headBone", Add<Transform>("Head", avatar).Also(t => t.localPosition = new Vector3(0, 1.6f, 0)));
		}
		Set(manager, "networkPlayerPrefabs", avatars);

		var spawns = new Transform[SpawnPoints.Length];
		for (int i = 0; i < spawns.Length; i++)
		{
			spawns[i] = Add<Transform>("SpawnPoint" + i, null);
			spawns[i].position = SpawnPoints[i];
		}
		Set(manager, "spawnPoints", spawns);

		manager.pauseMenu = Add<PauseMenu>("PauseMenu", null);
		Text("PauseTitle", manager.pauseMenu, "Paused");
		manager.pauseMenu.gameObject.SetActive(false);
	}

	// The additive scene: a padlock straight ahead of the first spawn point, a holdable box to its right.
	static void LevelItems()
	{
		Padlock padlock = Item<Padlock>("Padlock", new Vector3(0, 1.6f, 1.5f), 0.2f);
		padlock.gameObject.AddComponent<AudioSource>();
		padlock.combination = new[] { 3, 7, 2 };
		padlock.maxValue = 9;
		padlock.step = 5;
		padlock.GetComponent<Interactable>().OnInteract.AddListener(padlock.StartLockpicking);

		Holdable box = Item<Holdable>("Box", new Vector3(1.5f, 1.6f, 0), 0.15f);
		box.gameObject.AddComponent<Rigidbody>();
		box.GetComponent<Interactable>().OnInteract.AddListener(box.PickUp);
	}

	static T Item<T>(string name, Vector3 position, float radius) where T : Component
	{
		T item = Add<T>(name, null);
		item.transform.position = position;
		item.gameObject.AddComponent<SphereCollider>().radius = radius;
		item.gameObject.AddComponent<MeshRenderer>().materials = new[] { new Material() };
		item.gameObject.AddComponent<Interactable>();
		return item;
	}

	static void NetworkTestScene()
	{
		NetworkTest test = Add<NetworkTest>("NetworkTest", null);
		test.myIpInput = Add<InputField>("MyIp", test);
		test.myPortInput = Add<InputField>("MyPort", test);
		test.ipInput = Add<InputField>("Ip", test);
		test.portInput = Add<InputField>("Port", test);
		test.messageInput = Add<InputField>("Message", test);
		ButtonOf("StartListening", test, test.StartListening);
		ButtonOf("Send", test, test.SendMessage);
		test.messageBoard = Text("MessageBoard", test);
	}

	static T Also<T>(this T value, System.Action<T> action)
	{
		action(value);
		return value;
	}
}
