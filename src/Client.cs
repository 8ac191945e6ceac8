/*
 * Connects to a game server and keeps the lobby's player list in step with it. The constructor
 * sends a connection request through NetworkManager. Once the server answers, one background
 * thread reads the TCP socket, and a second thread, started later, reads UDP datagrams. Neither
 * thread parses data itself: each hands a job to NetworkManager.AddJob. ReadTCPMessage or
 * ReadUDPMessage then reads the bytes as a run of messages, each led by an int type. The shared
 * isConnected flag keeps both loops running until Close clears it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class Client
{
    /// <summary>
    /// Remote players by id, filled from connection messages and used to route movement datagrams
    /// to each player's controller.
    /// </summary>
    public Dictionary<int, Player> Players { get; private set; } = new Dictionary<int, Player>();

    /// <summary>
    /// Set by the TCP thread when it starts and cleared by Close; both receive loops test it.
    /// </summary>
    public bool isConnected;

    private Thread tcpThread;

    private Socket tcpSocket;

    private Thread udpThread;

    private UdpClient udpSocket;

    private IPEndPoint server;

    private NetworkManager networkManager;

    public Client(Connection connection, NetworkManager networkManager)
    {
        ConnectToServer(connection);
        this.networkManager = networkManager;
    }

    private void StartTCPListenThread(Socket socket)
    {
        tcpSocket = socket;
        // Each receive fills a fresh 1024-byte buffer, so one read holds at most that many bytes.
        tcpThread = new Thread((ThreadStart)delegate
        {
            isConnected = true;
            Thread.CurrentThread.IsBackground = true;
            try
            {
                while (isConnected)
                {
                    byte[] bytes = new byte[1024];
                    int nBytes = tcpSocket.Receive(bytes);
                    if (nBytes == 0)
                    {
                        return; // the server closed the connection; its disconnection message closes ours
                    }
                    NetworkManager.AddJob(delegate
                    {
                        ReadTCPMessage((byte[])bytes.Clone(), nBytes);
                    });
                    Debug.Log("[CLIENT] Recieved message! Length: " + nBytes);
                }
                tcpSocket.Shutdown(SocketShutdown.Both);
                tcpSocket.Close();
            }
            catch (Exception ex)
            {
                Debug.Log(ex.ToString());
            }
        });
        tcpThread.Start();
    }

    public void StartUDPListenThread()
    {
        // Binds the port that the server's confirmation stored in MyIP, so this must run after
        // that confirmation is handled.
        udpSocket = new UdpClient(NetworkManager.MyIP.Port);
        Debug.Log("Start udp port: " + NetworkManager.MyIP.Port);
        Debug.Log("[Starting UDP] \nServer: " + server + "\nMyIP: " + NetworkManager.MyIP);
        udpThread = new Thread((ThreadStart)delegate
        {
            Thread.CurrentThread.IsBackground = true;
            // Starting this before the TCP thread sets isConnected would end the loop at once.
            while (isConnected)
            {
                try
                {
                    IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                    byte[] receivedBytes = udpSocket.Receive(ref remoteEP);
                    // Only the sender's address is compared, so any port on the server host is
                    // accepted and other hosts are dropped.
                    if (!remoteEP.Address.Equals(server.Address))
                    {
                        continue;
                    }
                    NetworkManager.AddJob(delegate
                    {
                        ReadUDPMessage(receivedBytes, receivedBytes.Length);
                    });
                }
                catch (SocketException ex)
                {
                    Debug.Log("[Client failed UDP reception] " + ex);
                }
            }
        });
        udpThread.Start();
    }

    /// <summary>
    /// Reads every message packed into one TCP read, taking an int type and its fields while the
    /// reader still has bytes.
    /// </summary>
    private void ReadTCPMessage(byte[] data, int dataLength)
    {
        NetworkReader networkReader = new NetworkReader(data, dataLength);
        while (networkReader.Length > 0)
        {
            // A type not handled below reads no fields, so the next int is taken as another type.
            switch (networkReader.ReadInt32())
            {
                case (int)MessageType.ServerDisconnection:
                    Debug.Log("[MSG] Disconnection");
                    int id = networkReader.ReadInt32();
                    // An id of 100 ends the session here: the client leaves the open lobby room,
                    // or else closes and loads the main menu. Any other id removes just that
                    // player.
                    if (id == 100)
                    {
                        if (Lobby.LobbyRoom != null)
                        {
                            Lobby.LobbyRoom.Exit();
                        }
                        else
                        {
                            Close();
                            LoadingScreen.LoadScene("MainMenu_1", "Leaving game");
                        }
                    }
                    else
                    {
                        RemovePlayer(id);
                    }
                    break;
                case (int)MessageType.ServerConnection:
                    Debug.Log("[MSG] Connection");
                    HandleConnectionMessage(ref networkReader);
                    break;
                case (int)GameMessages.GameStart:
                    StartGame();
                    break;
            }
        }
    }

    /// <summary>
    /// An unknown player or this client's own id stops parsing, dropping any later messages in the
    /// same datagram.
    /// </summary>
    private void ReadUDPMessage(byte[] data, int dataLength)
    {
        NetworkReader networkReader = new NetworkReader(data, dataLength);
        while (networkReader.Length > 0)
        {
            switch (networkReader.ReadInt32())
            {
                case 0:
                    Debug.Log("[MSG] UNDEFINED");
                    break;
                case (int)MessageType.PositionRotationUpdate:
                    {
                        int key = networkReader.ReadInt32();
                        if (key != NetworkManager.MyID)
                        {
                            if (!Players.TryGetValue(key, out Player player))
                            {
                                return;
                            }
                            networkReader.ReadDatagram_Movement(player.networkPlayerController);
                        }
                        else
                        {
                            return; // our own movement, passed back by the server
                        }
                        break;
                    }
            }
        }
    }

    private void StartGame()
    {
        networkManager.StartCoroutine(Lobby.IELeaveRoom());
        LoadingScreen.LoadScene(Lobby.LobbyRoom.level1, "Starting game");
    }

    /// <summary>
    /// A Connection type announces another player by name. Any other type confirms this client, and
    /// its id and trailing port become MyID and MyIP.Port.
    /// </summary>
    private void HandleConnectionMessage(ref NetworkReader reader)
    {
        int connectionType = reader.ReadInt32();
        int id = reader.ReadInt32();
        if (connectionType == (int)ServerConnetionType.Connection)
        {
            string playerName = reader.ReadString();
            Debug.Log("[CLIENT] Player Connected: " + playerName);
            AddPlayer(id, playerName);
            return;
        }
        Debug.Log("[CLIENT] Server confirmed connection");
        NetworkManager.MyID = id;
        NetworkManager.MyIP.Port = reader.ReadInt32();
        Debug.Log("My ID is: " + id + " and my port is: " + NetworkManager.MyIP.Port);
    }

    private void ConnectToServer(Connection connection)
    {
        // Compared as text: if the server's address equals MyIP's address, the LAN address is used
        // instead and isLAN is set.
        if (connection.ip.ToString().Equals(NetworkManager.MyIP.Address.ToString()))
        {
            server = new IPEndPoint(connection.lan, connection.port);
            NetworkManager.isLAN = true;
            Debug.Log("Connecting to a LAN server: " + connection.lan + ":" + connection.port);
        }
        else
        {
            server = new IPEndPoint(connection.ip, connection.port);
            NetworkManager.isLAN = false;
            Debug.Log("Connecting to an internet server. " + connection.ip + ":" + connection.port + " | " + NetworkManager.MyIP.Address);
        }
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.WriteDatagram_ClientConnection(Lobby.GetPlayerName());
        // The callback gets the accepted socket and the server's first reply, which it parses at
        // once instead of queueing.
        NetworkManager.StartConnectionThreads(new IPEndPoint(NetworkManager.GetLANIP(), NetworkManager.MyIP.Port), server, networkWriter.AsArray(), delegate (Socket handler, byte[] message)
        {
            StartTCPListenThread(handler);
            ReadTCPMessage(message, message.Length);
            NetworkManager.CloseConnectionThreads();
            LoadingScreen.Hide();
        });
    }

    /// <summary>
    /// Does nothing while no TCP socket is set, as before connecting or after Close.
    /// </summary>
    private void SendTCP(byte[] data)
    {
        if (tcpSocket != null)
        {
            tcpSocket.Send(data);
        }
    }

    public void SendUDP(byte[] data)
    {
        if (udpSocket != null)
        {
            udpSocket.Send(data, data.Length, server);
        }
    }

    private void AddPlayer(int id, string name)
    {
        Player player = new Player(name, id);
        Debug.Log("Try adding player: " + id + ", " + name);
        // Dictionary.Add throws on an id already present, and then the lobby room never hears of
        // the player.
        Players.Add(id, player);
        Lobby.LobbyRoom.AddPlayer(player);
    }

    private void RemovePlayer(int id)
    {
        Lobby.LobbyRoom.RemovePlayer(id);
        Players.Remove(id);
    }

    public void Close()
    {
        // The disconnection message goes out before the socket closes. Clearing isConnected then
        // ends both receive loops at their next check.
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.WriteDatagram_ClientDisconnection();
        SendTCP(networkWriter.AsArray());
        isConnected = false;
        tcpSocket.Close();
        tcpSocket = null;
        tcpThread.Abort();
        tcpThread = null;
        if (udpThread != null)
        {
            udpThread.Abort();
            udpThread = null;
        }
        if (udpSocket != null)
        {
            udpSocket.Close();
            udpSocket = null;
        }
    }
}
