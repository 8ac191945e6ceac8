/*
 * One row in the room list: Init fills the name, connection and an "n/4" count, and JoinRoom
 * registers the player with the lobby server and, on success, starts a client and opens the room
 * view.
 */
using UnityEngine;
using TMPro;

public class LobbyEntry : MonoBehaviour
{
	[Space]
	public TextMeshProUGUI roomNameText;
	public TextMeshProUGUI playerCount;

	Connection connection;

	public void Init(string roomName, Connection connection, int playerCount)
	{
		roomNameText.text = roomName;
		this.connection = connection;
		this.playerCount.text = playerCount.ToString() + "/4";
	}

	public void JoinRoom()
	{
		StartCoroutine(Lobby.IEEnterRoom(roomNameText.text, connection.port, (bool hasEntered) =>
		{
			if (hasEntered)
			{
				NetworkManager.StartClient(connection);
				Lobby.LobbyRoom.Enter(roomNameText.text);
			}
			else
			{
				Debug.Log("Couldn't join");

				LoadingScreen.Hide();
			}
		}));
		// The overlay is hidden here only on failure; on success it stays up.
		LoadingScreen.Show("Joining Lobby...");
	}
}
