/*
 * Talks to a remote lobby server through HTTP form posts to list, create, join, leave and delete
 * rooms, and fills the lobby UI with entries. Reads go through GetDatabaseData, writes through
 * IESend, whose reply "1" counts as success; replies are rows split by "<|>" with fields split by
 * "<:>". The static coroutines mostly run on the single Instance and report results by callback,
 * so callers yield on them and read the value set in the lambda. CreateRoom and
 * LobbyEntry.JoinRoom chain these with NetworkManager and LobbyRoom.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using System.Net;

public class Lobby : MonoBehaviour
{
	private const string GET_URL = "http://lobby-server.example/GetLobbyEntries.php";
	private const string SET_URL = "http://lobby-server.example/SetLobbyEntries.php";
	private const string SQL_URL = "http://lobby-server.example/LobbySQLinjection.php";

	/// <summary>
	/// Set by the first Awake; most static members start coroutines or read fields through it.
	/// </summary>
	private static Lobby Instance;
	public static LobbyRoom LobbyRoom { get { return Instance.lobbyRoom; } }
	/// <summary>
	/// True only while this component is enabled.
	/// </summary>
	public static bool Exists { get; private set; }

	public InputField input_roomName;

	[Space]
	public Transform lobbyContent;
	public LobbyEntry lobbyEntryPrefab;
	public InputField input_playerName;

	[Space]
	public LobbyRoom lobbyRoom;

	private void Awake()
	{
		if (!Instance)
		{
			Instance = this;
		}
		else
		{
			Destroy(gameObject);
		}
	}
	private void OnEnable()
	{
		RefreshLobbyList();
		Exists = true;
	}
	private void OnDisable()
	{
		Exists = false;
	}

	#region Buttons
	/// <summary>
	/// An empty room name does nothing. The overlay is shown after the coroutine starts, but that
	/// coroutine yields on a web request first, so the callback that hides the overlay always runs
	/// later.
	/// </summary>
	public void CreateRoom()
	{
		if (input_roomName.text.Length < 1)
		{
			return;
		}

		int port = Server.PORT;

		StartCoroutine(IECreateRoom(input_roomName.text, port, (bool hasCreated) =>
		{
			if (hasCreated)
			{
				// Only after a successful publish are a server started on the fixed port, the room
				// view opened and polling for joiners begun.
				NetworkManager.StartServer(port);
				lobbyRoom.Enter(input_roomName.text);

				lobbyRoom.StartListen();	// start listen for new players
			}
			else
			{
				Debug.Log("Couldn't create lobby");
			}

			LoadingScreen.Hide();
		}));
		LoadingScreen.Show();
	}

	public static void DeleteRoom()
	{
		Instance.StartCoroutine(IEDeleteRoom(true));
	}

	public static void RefreshLobbyList()
	{
		Debug.Log("Refresh lobby");

		foreach (Transform o in Instance.lobbyContent)
		{
			Destroy(o.gameObject);
		}

		Instance.StartCoroutine(Instance.LoadLobbyEntries());
	}
	#endregion

	#region Lobby Functions
	IEnumerator LoadLobbyEntries()
	{
		string result = "";
		// Each row holds name, public IP, LAN IP, port and a player count; for a room with no
		// player rows the count field may come back empty.
		yield return StartCoroutine(GetDatabaseData("lobbyname, ip, lan, port, playercount", "SELECT Lobbies.lobbyname, Lobbies.ip, Lobbies.lan, Lobbies.port, playercount FROM Lobbies LEFT JOIN(SELECT lobbyname, COUNT(*) AS playercount FROM Players GROUP BY lobbyname) Players ON Lobbies.lobbyname = Players.lobbyname;", ctx => result = ctx));

		List<string> entries = new List<string>(result.Split(new string[] { "<|>" }, StringSplitOptions.RemoveEmptyEntries));

		for (int i = 0; i < entries.Count; i++)
		{
			string[] properties = entries[i].Split(new string[] { "<:>" }, StringSplitOptions.RemoveEmptyEntries);
			// RemoveEmptyEntries drops an empty count, so a four-field row shows 1, while a count
			// of 2 shows 3.
			Instantiate(lobbyEntryPrefab, lobbyContent).Init(properties[0], new Connection(IPAddress.Parse(properties[1]), IPAddress.Parse(properties[2]), int.Parse(properties[3])), properties.Length >= 5 ? int.Parse(properties[4]) + 1 : 1);

			// Yielding once per entry spreads the instantiation over frames.
			yield return null;
		}
	}

	/// <summary>
	/// Posts a raw query; on a network or HTTP error, or a reply of exactly "0", the callback never
	/// runs, so the caller keeps its default value.
	/// </summary>
	IEnumerator GetDatabaseData(string selection, string sql, Action<string> action)
	{
		List<IMultipartFormSection> wwwForm = new List<IMultipartFormSection>();
		wwwForm.Add(new MultipartFormDataSection("sel", selection));
		wwwForm.Add(new MultipartFormDataSection("sql", sql));

		UnityWebRequest uwr = UnityWebRequest.Post(SQL_URL, wwwForm);

		yield return uwr.SendWebRequest();
		if (uwr.isNetworkError || uwr.isHttpError)
		{
			Debug.Log(uwr.error);
		}
		else
		{
			if (uwr.downloadHandler.text == "0")
			{
				Debug.Log("[ERROR] 0 results.");
				uwr.Dispose();
				yield break;
			}

			action(uwr.downloadHandler.text);
		}
		uwr.Dispose();
	}
	/// <summary>
	/// Same contract as the overload above, but posts selection, table and condition fields to the
	/// get endpoint.
	/// </summary>
	IEnumerator GetDatabaseData(string selection, string table, string condition, Action<string> action)
	{
		List<IMultipartFormSection> wwwForm = new List<IMultipartFormSection>();
		wwwForm.Add(new MultipartFormDataSection("sel", selection));
		wwwForm.Add(new MultipartFormDataSection("table", table));
		wwwForm.Add(new MultipartFormDataSection("condition", condition));

		UnityWebRequest uwr = UnityWebRequest.Post(GET_URL, wwwForm);

		yield return uwr.SendWebRequest();
		if (uwr.isNetworkError || uwr.isHttpError)
		{
			Debug.Log(uwr.error);
		}
		else
		{
			if (uwr.downloadHandler.text == "0")
			{
				Debug.Log("[ERROR] 0 results.");
				uwr.Dispose();
				yield break;
			}

			action(uwr.downloadHandler.text);
		}
		uwr.Dispose();
	}

	private static string EscapeSql(string value)
	{
		// Doubles each backslash and each single quote, so a'b\ becomes a''b\\; null is returned
		// unchanged.
		return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "''");
	}
	#endregion

	#region Coroutines
	public static IEnumerator IEEnterRoom(string roomName, int port, Action<bool> hasEntered)
	{
		bool gotSent = false;

		int playerCount = 0;
		yield return Instance.StartCoroutine(IECountPlayers(roomName, (int ctx) =>
		{
			playerCount = ctx;
		}
		));

		// IECountPlayers gives stored rows plus one, so three stored players give 4 and block the
		// insert; a failed or empty count gives 1 and allows it.
		if (playerCount < 4)
		{
			string sql = $"INSERT INTO Players (lobbyname, ip, lan, port) VALUES ('{EscapeSql(roomName)}', '{NetworkManager.MyIP.Address}', '{NetworkManager.GetLANIP()}', '{NetworkManager.MyIP.Port}')";
			yield return Instance.StartCoroutine(IESend(sql, (bool ctx) => { gotSent = ctx; }));
		}

		Debug.Log(gotSent ? "[Published Player]" : "[Player publish failed]");

		// False when the room was full or the insert did not report success.
		hasEntered(gotSent);
	}

	public static void LeaveRoom()
	{
		Instance.StartCoroutine(IELeaveRoom());
	}
	public static IEnumerator IELeaveRoom()
	{
		Debug.Log("Start leave");
		bool gotSent = false;

		// Matches by both public and LAN address, so every row from this address pair is removed,
		// whatever room it names.
		string sql = $"DELETE FROM `Players` WHERE `Players`.`ip` = '{NetworkManager.MyIP.Address}' AND `Players`.`lan` = '{NetworkManager.GetLANIP()}'";
		yield return Instance.StartCoroutine(IESend(sql, (bool ctx) => { gotSent = ctx; }));

		Debug.Log(gotSent ? "[Deleted player entry]" : "[Delete player entry failed]");

		RefreshLobbyList();
	}

	public static IEnumerator IEGetPublicIP(Action<IPAddress> ipRef)
	{
		UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");
		yield return myExtIPWWW.SendWebRequest();
		string info = myExtIPWWW.downloadHandler.text;
		myExtIPWWW.Dispose();

		// Keeps the text after the first colon and before the next '<'; with no '<', Math.Max
		// turns -1 into 0, leaving an empty string that fails to parse.
		info = info.Substring(info.IndexOf(":") + 1);
		info = info.Substring(0, Math.Max(info.IndexOf("<"), 0));

		ipRef(IPAddress.TryParse(info.Trim(), out IPAddress ip) ? ip : NetworkManager.GetLANIP()); // the LAN address when the page fails
	}

	public static IEnumerator IEDeleteRoom(bool refreshList)
	{
		Debug.Log("Start delete");
		bool gotSent = false;

		IPAddress myIp = NetworkManager.GetLANIP();
		yield return Instance.StartCoroutine(IEGetPublicIP((IPAddress ctx) => { myIp = ctx; }));

		// The lobby row is found by public address and the fixed Server.PORT, not by room name.
		string sql = $"DELETE FROM `Lobbies` WHERE `Lobbies`.`ip` = '{myIp}' AND `Lobbies`.`port` = '{Server.PORT}'";
		yield return Instance.StartCoroutine(IESend(sql, (bool ctx) => { gotSent = ctx; }));

		Debug.Log(gotSent ? "[Deleted Lobby]" : "[Delete lobby failed]");

		if (refreshList)
		{
			RefreshLobbyList();
		}
	}

	public static IEnumerator IESend(string sql, Action<bool> gotSent)
	{
		List<IMultipartFormSection> wwwForm = new List<IMultipartFormSection>();
		wwwForm.Add(new MultipartFormDataSection("sql", sql));

		UnityWebRequest uwr = UnityWebRequest.Post(SET_URL, wwwForm);

		yield return uwr.SendWebRequest();
		if (uwr.isNetworkError || uwr.isHttpError)
		{
			Debug.Log(uwr.error);
			Debug.Log("Returned NOTHING!");
			gotSent(false);
		}
		else
		{
			// Only a reply of exactly "1" counts; any other body, including an empty one, reports
			// false.
			if (uwr.downloadHandler.text == "1")
			{
				gotSent(true);
			}
			else
			{
				gotSent(false);
			}
		}
		uwr.Dispose();
	}
	public static IEnumerator IECreateRoom(string roomName, int port, Action<bool> onDone)
	{
		bool gotSent = false;

		IPAddress myIp = NetworkManager.GetLANIP();
		yield return Instance.StartCoroutine(IEGetPublicIP((IPAddress ctx) => { myIp = ctx; }));

		// Both the looked-up public address and the LAN address are stored; LoadLobbyEntries later
		// parses both into each entry's Connection.
		string sql = $"INSERT INTO Lobbies (lobbyname, ip, lan, port) VALUES ('{EscapeSql(roomName)}', '{myIp}', '{NetworkManager.GetLANIP()}', '{port}')";
		yield return Instance.StartCoroutine(IESend(sql, (bool ctx) => { gotSent = ctx; }));

		Debug.Log(gotSent ? "[Published Lobby]" : "[Lobby publish failed]");

		onDone(gotSent);
	}

	public static IEnumerator IECountPlayers(string roomName, Action<int> onDone)
	{
		string result = "";
		yield return Instance.StartCoroutine(Instance.GetDatabaseData("COUNT(*)", "Players", $"lobbyname = '{EscapeSql(roomName)}'", ctx => result = ctx));

		// Strips the separators around the single count cell; an empty reply becomes 0, then one
		// is added, so 2 stored rows give 3.
		result = result.Replace("<:><|>", "");
		Debug.Log("COUNT: " + result);

		if (string.IsNullOrEmpty(result.Trim()))
		{
			result = "0";
		}

		onDone(int.Parse(result) + 1);
	}

	public static IEnumerator IEGetPlayers(string roomName, Action<string> onDone)
	{
		string result = "";
		yield return Instance.StartCoroutine(Instance.GetDatabaseData("ip, lan, port", $"SELECT ip, lan, port FROM Players WHERE lobbyname = '{EscapeSql(roomName)}'", ctx => result = ctx));

		Debug.Log("RESULT:" + result);

		onDone(result);
	}

	public static string GetPlayerName()
	{
		if (!string.IsNullOrEmpty(Instance.input_playerName.text))
		{
			return Instance.input_playerName.text;
		}

		// Falls back to a fixed default name when the field is empty.
		return "Peter";
	}
	#endregion

	#region Quit
	public void QuitGame()
	{
		Application.Quit();
	}
	#endregion
}
