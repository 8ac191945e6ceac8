/*
 * A name label for one entry in the room's player list.
 */
using UnityEngine;
using TMPro;

public class LobbyPlayer : MonoBehaviour
{
	public TextMeshProUGUI playerName;

	public void Init(string playerName)
	{
		this.playerName.text = playerName;
	}
}
