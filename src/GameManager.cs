/*
 * Keeps a single GameManager instance and, in online games, spawns players when the scene starts.
 * The local player goes to the spawn point matching NetworkManager.MyID. Then the server or client
 * side starts its UDP listener and spawns a network-controlled player for each remote player it
 * knows.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    public bool isOnline;

    [Space]
    [SerializeField]
    private PlayerController playerControllerPrefab;

    [SerializeField]
    private NetworkPlayerController[] networkPlayerPrefabs;

    [SerializeField]
    private Transform[] spawnPoints;

    [Space]
    public PauseMenu pauseMenu;

    public static PauseMenu PauseMenu => Instance.pauseMenu;

    private void Awake()
    {
        // A later copy destroys its whole GameObject, so PauseMenu keeps reading the first
        // instance.
        if (!Instance)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        if (!isOnline)
        {
            return;
        }
        SpawnPlayer();
        if (NetworkManager.IsServer)
        {
            NetworkManager.Server.StartUDPListenThread();
            Debug.Log("SPAWNING THIS MANY PLAYERS: " + NetworkManager.Server.Clients.Count);
            foreach (ClientConnection client in NetworkManager.Server.Clients.Values)
            {
                SpawnNetworkPlayer(client.player);
            }
            return;
        }
        NetworkManager.Client.StartUDPListenThread();
        foreach (Player player in NetworkManager.Client.Players.Values)
        {
            SpawnNetworkPlayer(player);
        }
    }

    private void SpawnPlayer()
    {
        // Ids are offset by 100: MyID 102 selects spawnPoints[2], so ids below 100 or past the
        // array end throw.
        int spawnIndex = NetworkManager.MyID - 100;
        Instantiate(playerControllerPrefab, spawnPoints[spawnIndex].transform.position, spawnPoints[spawnIndex].transform.rotation).GetComponent<PlayerController>();
    }

    private void SpawnNetworkPlayer(Player player)
    {
        int spawnIndex = player.id - 100;
        // The same index picks the prefab, so each id gets its own model, and the player is linked
        // to the spawned controller.
        NetworkPlayerController networkPlayerController = Instantiate(networkPlayerPrefabs[spawnIndex], spawnPoints[spawnIndex].transform.position, spawnPoints[spawnIndex].transform.rotation).GetComponent<NetworkPlayerController>();
        player.SetNetworkPlayer(networkPlayerController);
    }

    public static void ToggleCursor(bool unlocked)
    {
        Cursor.lockState = unlocked ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = unlocked;
    }
}
