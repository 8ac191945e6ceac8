// The example: starts the game's scripts on the stand-in engine (stubs/UnityEngine) as the engine would,
// runs frames at 60 a second and passes the user's typed actions, one a line, to the scripts.
// Usage: mono Example.exe [SCENE]   (MainMenu_1 by default). The actions are listed in README.md.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
	static float waitUntil;
	static bool lookHeld;
	static string loadingShown;

	public static void Main(string[] args)
	{
		Scenes.Register();
		Engine.realTime = true;
		SceneManager.LoadSceneAsync(args.Length > 0 ? args[0] : "MainMenu_1");
		var lines = new ConcurrentQueue<string>();
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				lines.Enqueue(line);
			}
		}) { IsBackground = true }.Start();

		while (true)
		{
			if (Time.time >= waitUntil && lines.TryDequeue(out string line))
			{
				Console.WriteLine("> " + line);
				Run(line.Trim().Split(new[] { ' ' }, 3));
			}
			if (Application.isQuitting)
			{
				Environment.Exit(0);
			}
			Engine.Frame();
			if (lookHeld)
			{
				lookHeld = false;
				Input("CameraMove", Vector2.zero);
			}
			WatchLoadingScreen();
		}
	}

	static void Run(string[] words)
	{
		string rest = words.Length > 1 ? string.Join(" ", words.Skip(1)) : "";
		switch (words[0])
		{
			case "type":
				InputField field = Find<InputField>(words[1], 1);
				if (field != null)
				{
					field.text = words.Length > 2 ? words[2] : "";
				}
				break;
			case "click":
				Click(words[1], words.Length > 2 ? int.Parse(words[2]) : 1);
				break;
			case "point":
				Find<IPointerEnterHandler>(words[1], 1)?.OnPointerEnter(new PointerEventData());
				break;
			case "unpoint":
				Find<IPointerExitHandler>(words[1], 1)?.OnPointerExit(new PointerEventData());
				break;
			case "move":
				Input("Move", Vector(words));
				break;
			case "look":
				lookHeld = Input("CameraMove", Vector(words));
				break;
			case "interact":
			case "use":
			case "pause":
			case "unpause":
				Input(char.ToUpper(words[0][0]) + words[0].Substring(1), null);
				break;
			case "wait":
				waitUntil = Time.time + float.Parse(rest, CultureInfo.InvariantCulture);
				break;
			case "show":
				Show();
				break;
			case "quit":
				Application.Quit();
				break;
			default:
				Console.WriteLine("Unknown action: " + words[0]);
				break;
		}
	}

	static Vector2 Vector(string[] words)
	{
		float[] v = string.Join(" ", words.Skip(1)).Split(' ').Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
		return new Vector2(v[0], v[1]);
	}

	// The n-th active object of that name that has a T.
	static T Find<T>(string name, int n) where T : class
	{
		T found = Engine.Objects(true).Where(g => g.name == name).Select(g => g.GetComponent<T>()).Where(c => c != null).Skip(n - 1).FirstOrDefault();
		if (found == null)
		{
			Console.WriteLine("Nothing on screen: " + name);
		}
		return found;
	}

	static void Click(string name, int n)
	{
		Component target = Find<Component>(name, n);
		if (target == null)
		{
			return;
		}
		Button button = target.GetComponent<Button>();
		if (button != null && !button.interactable)
		{
			Console.WriteLine(name + " is disabled");
		}
		button?.onClick.Invoke();
		target.GetComponent<IPointerClickHandler>()?.OnPointerClick(new PointerEventData());
	}

	static bool Input(string action, object value)
	{
		PlayerInput input = UnityEngine.Object.FindObjectOfType<PlayerInput>();
		if (input == null)
		{
			Console.WriteLine("No player to take " + action);
			return false;
		}
		if (!input.Perform(action, value))
		{
			Console.WriteLine(action + " is not in the action map " + input.currentActionMap);
			return false;
		}
		return true;
	}

	static void WatchLoadingScreen()
	{
		LoadingScreen screen = UnityEngine.Object.FindObjectOfType<LoadingScreen>();
		string shown = screen != null && screen.transform.GetChild(0).gameObject.activeSelf ? LoadingText(screen) : null;
		if (shown != loadingShown)
		{
			Console.WriteLine(shown != null ? "[Loading screen] " + shown : "[Loading screen hidden]");
			loadingShown = shown;
		}
	}

	static string LoadingText(Component screen) => screen.transform.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>().text;

	// What the screen shows: the active objects with their texts, fields, buttons, players and things.
	static void Show()
	{
		Console.WriteLine("---- screen ----");
		foreach (GameObject go in Engine.Objects(true))
		{
			string parts = string.Join(", ", go.GetComponents().Select(Describe).Where(d => d != null));
			if (parts.Length > 0)
			{
				Console.WriteLine(go.name + ": " + parts);
			}
		}
		Console.WriteLine("----------------");
	}

	static Component[] GetComponents(this GameObject go) => new Component[]
	{
		go.GetComponent<TextMeshProUGUI>(), go.GetComponent<InputField>(), go.GetComponent<Button>(), go.GetComponent<Image>(),
		go.GetComponent<PlayerController>(), go.GetComponent<PlayerInput>(), go.GetComponent<Light>(), go.GetComponent<ArmSway>(),
		go.GetComponent<NetworkPlayerController>(), go.GetComponent<Animator>(), go.GetComponent<Interactable>(), go.GetComponent<Rigidbody>(), go.GetComponent<PauseMenu>()
	}.Where(c => c != null).ToArray();

	static string Describe(Component c)
	{
		switch (c)
		{
			case TextMeshProUGUI text: return "\"" + text.text + "\"";
			case InputField field: return "field \"" + field.text + "\"";
			case Button button: return button.interactable ? "button" : "button (disabled)";
			case Image image: return "colour " + image.color;
			case PlayerController player:
				return "player " + player.state + " at " + player.transform.position + ", facing " + player.cam.transform.forward + (player.heldItem != null ? ", holding " + player.heldItem.name : "");
			case PlayerInput input: return "action map " + input.currentActionMap + ", cursor " + Cursor.lockState;
			case Light light: return "torch " + (light.enabled ? "on" : "off");
			case ArmSway arms: return "arms at " + arms.transform.localPosition + " turned " + arms.transform.localRotation;
			case NetworkPlayerController avatar: return "avatar at " + avatar.transform.position + ", facing " + avatar.transform.forward;
			case Animator animator: return $"Vertical {animator.GetFloat("Vertical"):F2}, Horizontal {animator.GetFloat("Horizontal"):F2}, looking at {animator.lookAtPosition}";
			case Interactable thing:
				Material m = thing._renderer.materials[0];
				return $"highlight {m.GetInt("highlight")}, canInteract {m.GetInt("canInteract")}, " + (thing.isInteractable ? "interactable" : "not interactable") + " at " + thing.transform.position;
			case Rigidbody body: return (body.isKinematic ? "kinematic" : "velocity " + body.velocity);
			case PauseMenu _: return "pause menu open";
			default: return null;
		}
	}
}
