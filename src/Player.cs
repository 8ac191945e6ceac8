/*
 * Holds a player's name and ID; the scene controller is attached later through SetNetworkPlayer
 * and is null until then.
 */
using UnityEngine;


public class Player {
    public string name;
    public int id;
    public NetworkPlayerController networkPlayerController { get; private set; }

    public Player(string name, int id) {
        this.name = name;
        this.id = id;
    }

    public void SetNetworkPlayer(NetworkPlayerController networkPlayerController) {
        this.networkPlayerController = networkPlayerController;
    }
}
