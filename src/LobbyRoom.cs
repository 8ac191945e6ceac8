/*
 * Shows the room a player is in and its player names, and once StartListen is called polls the
 * lobby server every five seconds for joined players, opening a connection to each unknown one.
 * Enter resets the list and adds the local name; Exit hides the view, removes this machine's lobby
 * or player row depending on NetworkManager.IsServer, and closes connections. lobbyPlayers maps
 * player id to its label so RemovePlayer can find it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LobbyRoom : MonoBehaviour
{
	public LobbyPlayer lobbyPlayerPrefab;
	[Space]
	public Transform scrollContent;

	public TextMeshProUGUI lobbyRoomName;
	public Button startButton;

	[Space]
	public SceneBundle level1;

	/// <summary>
	/// Only labels added through AddPlayer are keyed here; the local label is not, so RemovePlayer
	/// can't remove it.
	/// </summary>
	Dictionary<int, LobbyPlayer> lobbyPlayers;
	Coroutine listenCoroutine;

	private void Awake()
	{
		lobbyPlayers = new Dictionary<int, LobbyPlayer>();
	}

	private void OnDisable()
	{
		StopListen();
	}

	public void StartListen()
	{
		// Stopping first keeps a repeated call from leaving two polling loops running.
		StopListen();
		listenCoroutine = StartCoroutine(IEListenForNewPlayers());
	}

	public void StopListen()
	{
		if(listenCoroutine != null)
		{
			StopCoroutine(listenCoroutine);
		}
	}

	IEnumerator IEListenForNewPlayers()
	{
		while(true)
		{
			yield return new WaitForSeconds(5);

			string result = "";
			yield return StartCoroutine(Lobby.IEGetPlayers(lobbyRoomName.text, (string ctx) => result = ctx));

			List<string> entries = new List<string>(result.Split(new string[] { "<|>" }, StringSplitOptions.RemoveEmptyEntries));
			for (int i = 0; i < entries.Count; i++)
			{
				string[] properties = entries[i].Split(new string[] { "<:>" }, StringSplitOptions.RemoveEmptyEntries);

				IPAddress ip = IPAddress.Parse(properties[0]);
				IPAddress lan = IPAddress.Parse(properties[1]);
				int port = int.Parse(properties[2]);

				// When CompareIPs matches the row's public address with ours, the LAN address is
				// dialed instead; otherwise the public one.
				IPEndPoint other = new IPEndPoint(NetworkManager.CompareIPs(ip, NetworkManager.MyIP.Address) ? lan : ip, port);
				Debug.Log("Found " + (NetworkManager.CompareIPs(ip, NetworkManager.MyIP.Address) ? "local" : "network") + " player: " + other);

				// Endpoints already in Server.Clients are skipped, so each poll only contacts
				// endpoints not yet known.
				if (!NetworkManager.Server.Clients.ContainsKey(other))
				{
					Debug.Log("NEW PLAYER: " + other);

					NetworkManager.StartConnectionThreads(new IPEndPoint(NetworkManager.GetLANIP(), Server.PORT), other, new byte[] { }, (handler, message) =>
					{
						NetworkManager.Server.HandleClientConnection(handler, message, message.Length);
						NetworkManager.CloseConnectionThreads();
					});
				}

				yield return null;
			}
		}
	}

	public void AddPlayer(Player player)
	{
		LobbyPlayer lobbyPlayer = Instantiate(lobbyPlayerPrefab, scrollContent).GetComponent<LobbyPlayer>();
		lobbyPlayer.Init(player.name);

		// Dictionary.Add throws if the same id is added twice.
		lobbyPlayers.Add(player.id, lobbyPlayer);
	}

	public void AddLocalPlayer(string myName)
	{
		LobbyPlayer lobbyPlayer = Instantiate(lobbyPlayerPrefab, scrollContent).GetComponent<LobbyPlayer>();
		lobbyPlayer.Init(myName);
	}

	public void Enter(string lobbyRoomName)
	{
		gameObject.SetActive(true);

		foreach (Transform o in scrollContent)
		{
			Destroy(o.gameObject);
		}

		this.lobbyRoomName.text = lobbyRoomName;
		AddLocalPlayer(Lobby.GetPlayerName());

		// Only the server side gets an active start button.
		startButton.interactable = NetworkManager.IsServer;
	}

	public void Exit()
	{
		gameObject.SetActive(false);

		if (NetworkManager.IsServer)
		{
			Lobby.DeleteRoom();
		}
		else
		{
			Lobby.LeaveRoom();
		}

		NetworkManager.CloseConnections();
		lobbyPlayers.Clear();
	}

	public void StartGame()
	{
		NetworkManager.Server.StartGame();
	}

	public void RemovePlayer(int id)
	{
		if(!lobbyPlayers.ContainsKey(id))
		{
			Debug.Log("Tried remove player that doesn't exist: " + id);
			return;
		}

		LobbyPlayer lobbyPlayer = lobbyPlayers[id];

		lobbyPlayers.Remove(id);

		Destroy(lobbyPlayer.gameObject);
	}
}
