using System;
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
        if (!Instance)
        {
            Instance = this;
        }
        else
        {
            UnityEngine.Object.Destroy(base.gameObject);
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
            foreach (ClientConnection value in NetworkManager.Server.Clients.Values)
            {
                SpawnNetworkPlayer(value.player);
            }
            return;
        }
        NetworkManager.Client.StartUDPListenThread();
        foreach (Player value2 in NetworkManager.Client.Players.Values)
        {
            SpawnNetworkPlayer(value2);
        }
    }

    private void SpawnPlayer()
    {
        int num = NetworkManager.MyID - 100;
        UnityEngine.Object.Instantiate(playerControllerPrefab, spawnPoints[num].transform.position, spawnPoints[num].transform.rotation).GetComponent<PlayerController>();
    }

    private void SpawnNetworkPlayer(Player player)
    {
        int num = player.id - 100;
        NetworkPlayerController networkPlayerController = UnityEngine.Object.Instantiate(networkPlayerPrefabs[num], spawnPoints[num].transform.position, spawnPoints[num].transform.rotation).GetComponent<NetworkPlayerController>();
        player.SetNetworkPlayer(networkPlayerController);
    }

    public static void ToggleCursor(bool unlocked)
    {
        Cursor.lockState = (unlocked ? CursorLockMode.None : CursorLockMode.Locked);
        Cursor.visible = unlocked;
    }
}
