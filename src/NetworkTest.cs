/*
 * Exercises the networking code by hand. Start builds a server connection confirmation and a
 * player connection with NetworkWriter and feeds both through the message parser, which only logs
 * what it reads. The UI can also start TCP and UDP listeners on the typed port and send the typed
 * text to the typed address over both. Text received on the listener threads is printed to the
 * message board through a job queue that Update drains on the main thread.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class NetworkTest : MonoBehaviour
{
    public InputField ipInput;

    public InputField portInput;

    public InputField messageInput;

    public InputField myIpInput;

    public InputField myPortInput;

    public TextMeshProUGUI messageBoard;

    private byte[] data = new byte[1024];

    private bool isConnected;

    /// <summary>
    /// Holds work posted from listener threads so it runs on the main thread, where the UI can be
    /// changed.
    /// </summary>
    private ConcurrentQueue<Action> JobQueue = new ConcurrentQueue<Action>();

    private UdpClient udpSocket;

    private TcpClient tcpClient;

    private Socket tcpSocket;

    private Thread tcpListenThread;

    private Thread udpListenThread;

    private void Start()
    {
        HandleClientConnection();
    }

    private void Update()
    {
        // Runs every queued job each frame, including any added while the queue drains.
        while (JobQueue.TryDequeue(out Action job))
        {
            job();
        }
    }

    /// <summary>
    /// Same layout as Client's TCP parser: an int type, then that type's fields, repeated while
    /// bytes remain; here each case only logs.
    /// </summary>
    private void ReadMessage(byte[] data, int dataLength)
    {
        NetworkReader networkReader = new NetworkReader(data, dataLength);
        while (networkReader.Length > 0)
        {
            switch (networkReader.ReadInt32())
            {
                case (int)MessageType.ServerDisconnection:
                    {
                        int id = networkReader.ReadInt32();
                        // Id 100 is logged as the server leaving, and any other id as a player
                        // being removed.
                        if (id == 100)
                        {
                            Debug.Log("Server disconnected");
                        }
                        else
                        {
                            Debug.Log("Remove player: " + id);
                        }
                        break;
                    }
                case (int)MessageType.ServerConnection:
                    {
                        Debug.Log("[MSG] Connection");
                        int connectionType = networkReader.ReadInt32();
                        int id = networkReader.ReadInt32();
                        if (connectionType == (int)ServerConnetionType.Connection)
                        {
                            string playerName = networkReader.ReadString();
                            Debug.Log("[CLIENT] Player Connected: " + playerName);
                        }
                        else
                        {
                            Debug.Log("[CLIENT] Server confirmed connection");
                            Debug.Log("My ID is: " + id);
                        }
                        break;
                    }
                case (int)GameMessages.GameStart:
                    LoadingScreen.Show();
                    break;
            }
        }
    }

    private void HandleClientConnection()
    {
        NetworkWriter networkWriter = new NetworkWriter();
        Player player = new Player("clientName", 100);
        networkWriter.WriteDatagram_ServerConnectionConfirmation(player.id, 1234);
        Debug.Log("[SERVER] Connection Confirmation length: " + networkWriter.Length);
        // Each message is parsed right after it is written, and Clear empties the writer so the
        // second message starts fresh.
        ReadMessage(networkWriter.AsArray(), networkWriter.Length);
        networkWriter.Clear();
        networkWriter.WriteDatagram_ServerConnection(100, "ServerPlayerName");
        Debug.Log("[SERVER] Add server length: " + networkWriter.Length);
        ReadMessage(networkWriter.AsArray(), networkWriter.Length);
    }

    public void StartListening()
    {
        // Accepts one TCP connection at a time, reads a single buffer of up to 1024 bytes, parses
        // it and closes the socket. Each connection therefore delivers one message.
        tcpListenThread = new Thread((ThreadStart)delegate
        {
            IPAddress lanIP = NetworkManager.GetLANIP();
            IPEndPoint localEP = new IPEndPoint(lanIP, int.Parse(portInput.text));
            isConnected = true;
            Thread.CurrentThread.IsBackground = true;
            Debug.Log("My (server) IP: " + localEP);
            try
            {
                tcpSocket = new Socket(lanIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tcpSocket.Bind(localEP);
                // Up to 10 connections can wait while the loop handles the current one.
                tcpSocket.Listen(10);
                isConnected = true;
                while (isConnected)
                {
                    Debug.Log("[TCP] Waiting for a new connection...");
                    Socket socket = tcpSocket.Accept();
                    Debug.Log("[TCP] Accepted");
                    byte[] buffer = new byte[1024];
                    socket.Receive(buffer);
                    ReadMessage(buffer);
                    Debug.Log("[TCP] Message from: " + socket.RemoteEndPoint);
                    socket.Close();
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex.ToString());
            }
        });
        tcpListenThread.Start();
        StartListeningUDP();
    }

    public void StartListeningUDP()
    {
        // Uses the same port number as the TCP listener; TCP and UDP ports are separate, so both
        // binds can hold it.
        udpSocket = new UdpClient(int.Parse(portInput.text));
        udpListenThread = new Thread((ThreadStart)delegate
        {
            isConnected = true;
            Thread.CurrentThread.IsBackground = true;
            while (isConnected)
            {
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                // Receive blocks until a datagram arrives and fills remoteEP with its sender.
                ReadMessage(udpSocket.Receive(ref remoteEP));
                Debug.Log("[UDP] + Message from: " + remoteEP);
            }
        });
        udpListenThread.Start();
    }

    private void OnApplicationQuit()
    {
        // Closing the sockets makes blocked Receive calls on the listener threads fail; only the
        // TCP thread is aborted.
        if (udpSocket != null)
        {
            udpSocket.Close();
        }
        if (tcpSocket != null)
        {
            tcpSocket.Close();
        }
        if (tcpListenThread != null)
        {
            tcpListenThread.Abort();
        }
    }

    private void ReadMessage(byte[] data)
    {
        // The reader is built on the listener thread, but the string is read and printed in a
        // main-thread job.
        NetworkReader reader = new NetworkReader(data, data.Length);
        AddJob(delegate
        {
            PrintMessage(reader.ReadString());
        });
    }

    public void SendMessage()
    {
        // The same bytes go out over a new TCP connection each call, and as a UDP datagram from
        // the listener's socket or a new UdpClient.
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write(messageInput.text);
        messageInput.text = "";
        byte[] message = networkWriter.AsArray();
        if (message.Length > 4) // more than the length of an empty text
        {
            (tcpClient = new TcpClient(ipInput.text, int.Parse(portInput.text))).GetStream().Write(message, 0, message.Length);
            (udpSocket ?? new UdpClient()).Send(message, message.Length, new IPEndPoint(IPAddress.Parse(ipInput.text), int.Parse(portInput.text)));
        }
    }

    private IEnumerator GetPublicIP()
    {
        UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");
        yield return myExtIPWWW.SendWebRequest();
        string info = myExtIPWWW.downloadHandler.text;
        Debug.Log(info);
        // Keeps the text between the first colon and the next '<'; IPAddress.Parse throws if the
        // trimmed result is not an address.
        info = info.Substring(info.IndexOf(":") + 1);
        info = info.Substring(0, info.IndexOf("<"));
        Debug.Log(info);
        Debug.Log(IPAddress.Parse(info.Trim()));
    }

    private void AddJob(Action job)
    {
        JobQueue.Enqueue(job);
    }

    private void PrintMessage(string message)
    {
        // New messages go on top of the board.
        messageBoard.text = "[] " + message + "\n" + messageBoard.text;
    }
}
