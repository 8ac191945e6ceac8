/*
 * Runs the host side of the game. It maps each client's TCP end point to its ClientConnection,
 * relays UDP movement between clients and broadcasts lobby and game events over TCP. Socket
 * threads only receive data, and each message is queued through NetworkManager.AddJob, so parsing
 * happens on the main thread. In HandleClientConnection, a joining client gets a free ID, is told
 * about the host and the other players, and is announced to them. StartUDPListenThread must run
 * before any UDP send, because udpSocket is created there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Server {
    /// <summary>
    /// Static, so the port passed to the latest constructor is the one the UDP socket binds.
    /// </summary>
    public static int PORT { get; private set; } = 50100;

    public bool isConnected;

    private Thread tcpThread;
    private Thread udpThread;

    public Socket tcpSocket;
    private UdpClient udpSocket;
    /// <summary>
    /// Keys are the remote end points of the clients' TCP sockets. UDP senders are matched against
    /// these same keys and UDP sends go to them, so a client's UDP must use its TCP end point.
    /// </summary>
    public Dictionary<EndPoint, ClientConnection> Clients { get; private set; } = new Dictionary<EndPoint, ClientConnection>();

    private NetworkManager networkManager;

    public Server(int serverPort, NetworkManager networkManager) {
        this.networkManager = networkManager;
        PORT = serverPort;
    }

    public void StartGame() {
        Debug.Log("Start game!");
        networkManager.StartCoroutine(IEStartGame());
    }

    IEnumerator IEStartGame() {
        NetworkWriter writer = new NetworkWriter();
        writer.Write((int)GameMessages.GameStart);
        SendTCPAll(writer.AsArray());
        // The game-start message is sent before the lobby room is deleted and the level scene
        // loads.
        yield return networkManager.StartCoroutine(Lobby.IEDeleteRoom(false));
        yield return LoadingScreen.IELoadScene(Lobby.LobbyRoom.level1, "Starting game");
    }

    public void StartUDPListenThread() {
        udpSocket = new UdpClient(Server.PORT);
        isConnected = true;
        Debug.Log("[Server Starting UDP] \nUDP socket: " + udpSocket + "\nMyIP: " + NetworkManager.MyIP);

        udpThread = new Thread(new ThreadStart(() => {
            Thread.CurrentThread.IsBackground = true;
            while(isConnected) {
                try {
                    // Any/0 only seeds the argument; Receive overwrites it with the sender's end
                    // point.
                    IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    Byte[] receivedBytes = udpSocket.Receive(ref remoteIpEndPoint);

                    // receivedBytes and remoteIpEndPoint are declared inside the loop, so each
                    // queued job keeps its own datagram and sender.
                    NetworkManager.AddJob(() => {
                        ReadUDPMessage(receivedBytes, remoteIpEndPoint);
                    });
                }
                catch(Exception err) {
                    Debug.Log(err.ToString());
                }

            }
        }));
        udpThread.Start();
    }
    private void SendTCPAll(byte[] data) {
        foreach(ClientConnection connection in Clients.Values) {
            connection.TCPSend(data);
        }
    }
    /// <summary>
    /// Skips the client whose player ID equals exceptionID, which is used to announce a newcomer to
    /// everyone else.
    /// </summary>
    private void SendTCPAll(byte[] data, int exceptionID) {
        if(data.Length < 0) return;
        foreach(IPEndPoint endPoint in Clients.Keys) {
            if(Clients[endPoint].player.id != exceptionID)
                Clients[endPoint].TCPSend(data);
        }
    }
    public void SendUDPAll(byte[] data) {
        if(data.Length < 0) return;
        foreach(IPEndPoint endPoint in Clients.Keys) {
            udpSocket.Send(data, data.Length, endPoint);
        }
    }

    public void SendUDP(byte[] data, IPEndPoint endPoint) {
        udpSocket.Send(data, data.Length, endPoint);
    }

    public void ReadTCPMessage(Byte[] data, int dataLength, EndPoint sender) {
        NetworkReader reader = new NetworkReader(data, dataLength);
        Debug.Log("[MESSAGE] Lenght: " + data.Length);

        // Reads message types until the counted bytes run out; a type with no case consumes only
        // its 4 bytes.
        while(reader.Length > 0) {
            int messageType = reader.ReadInt32();
            switch((MessageType)messageType) {
                case MessageType.ClientDisconnection:
                    Debug.Log("[Client Disconnected]");
                    HandleClientDisconnection((IPEndPoint)sender);
                    break;
                case MessageType.ServerConnection:
                    Debug.Log("[Undefined message]");
                    break;
            }
        }
    }

    public void ReadUDPMessage(Byte[] data, EndPoint sender) {
        NetworkReader reader = new NetworkReader(data, data.Length);
        while(reader.Length > 0) {
            // Clearing the read buffer at the start of each message leaves it holding only that
            // message's bytes.
            reader.DequeueReadBuffer(); //start new buffer
            int messageType = reader.ReadInt32();
            switch((MessageType)messageType) {
                case MessageType.ClientDisconnection:
                    Debug.Log("[Undefined message]");
                    break;
                case MessageType.PositionRotationUpdate:
                    if(!Clients.ContainsKey(sender)) return; //not from a joined player
                    // Skips the sender's ID, which stays in the read buffer so the forwarded copy
                    // keeps it.
                    reader.ReadInt32();
                    reader.ReadDatagram_Movement(Clients[sender].player.networkPlayerController);

                    // Holds the type, the ID and two vectors, 4 + 4 + 24 = 32 bytes, which go to
                    // every client including the sender.
                    Byte[] movementData = reader.DequeueReadBuffer();
                    SendUDPAll(movementData);
                    break;
            }
        }
    }
    
    public void HandleClientConnection(Socket handler, Byte[] data, int dataLength) {
        // A socket whose end point is already mapped is ignored, so the same connection is never
        // added twice.
        if(Clients.ContainsKey(handler.RemoteEndPoint)) return;
        NetworkWriter writer = new NetworkWriter();
        NetworkReader reader = new NetworkReader(data, dataLength);
        // The joining message holds only the name string written by
        // WriteDatagram_ClientConnection.
        Player player = new Player(reader.ReadString(), GetFreeID());
        ClientConnection connection = new ClientConnection(handler, this, player);
        Clients.Add(handler.RemoteEndPoint, connection);
        // The reply to the newcomer packs several messages back to back: its confirmation with its
        // ID and TCP port, then the host as ID 100, then one ServerConnection per other client.
        writer.WriteDatagram_ServerConnectionConfirmation(player.id, ((IPEndPoint)connection.endPoint).Port);

        writer.WriteDatagram_ServerConnection(100, Lobby.GetPlayerName());
        foreach(IPEndPoint endPoint in Clients.Keys)
            if(!NetworkManager.CompareIPEndPoints(endPoint, (IPEndPoint)handler.RemoteEndPoint))
                writer.WriteDatagram_ServerConnection(Clients[endPoint].player.id, Clients[endPoint].player.name);

        connection.TCPSend(writer.AsArray());
        Debug.Log("Done all clients");

        writer.Clear();
        writer.WriteDatagram_ServerConnection(player.id, player.name);
        // The newcomer is excluded by ID, since it has already been sent its own confirmation.
        SendTCPAll(writer.AsArray(), player.id);
        Lobby.LobbyRoom.AddPlayer(player);

        Debug.Log("Sent connection confirmation");
    }

    public void HandleClientDisconnection(IPEndPoint sender) {
        // The ID is read before Close, which removes the entry from Clients; a sender that is not
        // in Clients throws KeyNotFoundException.
        int playerId = Clients[sender].player.id;
        Clients[sender].Close();

        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ServerDisconnection(playerId);
        SendTCPAll(writer.AsArray());
    }

    private int GetFreeID() {
        // Client IDs start at 101, and the first one no client holds is taken; for example, with
        // 101 and 103 in use, this returns 102.
        int id = 101;
        bool takenID;
        do {
            takenID = false;
            foreach(IPEndPoint end in Clients.Keys) {
                if(Clients.ContainsKey(end) && Clients[end].player.id == id) {
                    takenID = true;
                    break;
                }
            }
            if(!takenID) return id;
            id++;
        } while(true);
    }

    public void Close() {
        isConnected = false;

        // Copied to a list because Kick calls Close, which removes each entry from Clients during
        // the loop.
        foreach(ClientConnection connection in Clients.Values.ToList()) {
            connection.Kick();
        }

        if(tcpSocket != null) {
            tcpSocket.Close();
            tcpSocket = null;
        }
        if(tcpThread != null) {
            tcpThread.Abort();
            tcpThread = null;
        }

        if(udpThread != null) {
            udpThread.Abort();
            udpThread = null;
        }
        if(udpSocket != null) {
            udpSocket.Close();
            udpSocket = null;
        }
    }
}
