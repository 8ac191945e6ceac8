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
        while (JobQueue.TryDequeue(out Action job))
        {
            job();
        }
    }

    private void ReadMessage(byte[] data, int dataLength)
    {
        NetworkReader networkReader = new NetworkReader(data, dataLength);
        while (networkReader.Length > 0)
        {
            switch (networkReader.ReadInt32())
            {
                case 0:
                    {
                        int num2 = networkReader.ReadInt32();
                        if (num2 == 100)
                        {
                            Debug.Log("Server disconnected");
                        }
                        else
                        {
                            Debug.Log("Remove player: " + num2);
                        }
                        break;
                    }
                case 1:
                    {
                        Debug.Log("[MSG] Connection");
                        int num = networkReader.ReadInt32();
                        int num2 = networkReader.ReadInt32();
                        if (num == 1)
                        {
                            string str = networkReader.ReadString();
                            Debug.Log("[CLIENT] Player Connected: " + str);
                        }
                        else
                        {
                            Debug.Log("[CLIENT] Server confirmed connection");
                            Debug.Log("My ID is: " + num2);
                        }
                        break;
                    }
                case 2:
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
        ReadMessage(networkWriter.AsArray(), networkWriter.Length);
        networkWriter.Clear();
        networkWriter.WriteDatagram_ServerConnection(100, "ServerPlayerName");
        Debug.Log("[SERVER] Add server length: " + networkWriter.Length);
        ReadMessage(networkWriter.AsArray(), networkWriter.Length);
    }

    public void StartListening()
    {
        tcpListenThread = new Thread((ThreadStart)delegate
        {
            IPAddress iPAddress = NetworkManager.GetLANIP();
            IPEndPoint localEP = new IPEndPoint(iPAddress, int.Parse(portInput.text));
            isConnected = true;
            Thread.CurrentThread.IsBackground = true;
            Debug.Log("My (server) IP: " + localEP);
            try
            {
                tcpSocket = new Socket(iPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tcpSocket.Bind(localEP);
                tcpSocket.Listen(10);
                isConnected = true;
                while (isConnected)
                {
                    Debug.Log("[TCP] Waiting for a new connection...");
                    Socket socket = tcpSocket.Accept();
                    Debug.Log("[TCP] Accepted");
                    byte[] array = new byte[1024];
                    socket.Receive(array);
                    ReadMessage(array);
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
        udpSocket = new UdpClient(int.Parse(portInput.text));
        udpListenThread = new Thread((ThreadStart)delegate
        {
            isConnected = true;
            Thread.CurrentThread.IsBackground = true;
            while (isConnected)
            {
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                ReadMessage(udpSocket.Receive(ref remoteEP));
                Debug.Log("[UDP] + Message from: " + remoteEP);
            }
        });
        udpListenThread.Start();
    }

    private void OnApplicationQuit()
    {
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
        NetworkReader reader = new NetworkReader(data, data.Length);
        AddJob(delegate
        {
            PrintMessage(reader.ReadString());
        });
    }

    public void SendMessage()
    {
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write(messageInput.text);
        messageInput.text = "";
        byte[] array = networkWriter.AsArray();
        if (array.Length > 4) // more than the length of an empty text
        {
            (tcpClient = new TcpClient(ipInput.text, int.Parse(portInput.text))).GetStream().Write(array, 0, array.Length);
            (udpSocket ?? new UdpClient()).Send(array, array.Length, new IPEndPoint(IPAddress.Parse(ipInput.text), int.Parse(portInput.text)));
        }
    }

    private IEnumerator GetPublicIP()
    {
        UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");
        yield return myExtIPWWW.SendWebRequest();
        string text = myExtIPWWW.downloadHandler.text;
        Debug.Log(text);
        text = text.Substring(text.IndexOf(":") + 1);
        text = text.Substring(0, text.IndexOf("<"));
        Debug.Log(text);
        Debug.Log(IPAddress.Parse(text.Trim()));
    }

    private void AddJob(Action job)
    {
        JobQueue.Enqueue(job);
    }

    private void PrintMessage(string message)
    {
        messageBoard.text = "[] " + message + "\n" + messageBoard.text;
    }
}
