/*
 * A single persistent MonoBehaviour owns the active Server or Client and runs a job queue.
 * Background socket threads call AddJob, and Update drains the queue on Unity's main thread, so
 * the handlers run there. To make a connection, it starts two threads at once: one listens on the
 * local end point and one connects out from it. Either thread that finishes the send-and-reply
 * exchange hands its socket and the reply to a callback through the same queue. Helpers find the
 * LAN and public IPv4 addresses, derive a port from the LAN address and compare addresses by their
 * text form.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class NetworkManager : MonoBehaviour {
    /// <summary>
    /// Set by the first Awake; every static member below goes through it, so that Awake must have
    /// run first.
    /// </summary>
    static NetworkManager Instance;
    public static int MyID;
    public static bool isLAN;
    private Server server;
    private Client client;

    //these threads will be disposed once the connection is made
    Thread con_listenThread;
    Thread con_sendThread;


    /// <summary>
    /// Concurrent because socket threads enqueue while Update dequeues on the main thread.
    /// </summary>
    private ConcurrentQueue<Action> jobQueue = new ConcurrentQueue<Action>();
    public static bool IsServer { get { return Instance.server != null; } }
    public static Server Server { get { return Instance.server; } }
    public static Client Client { get { return Instance.client; } }

    public static IPEndPoint MyIP { get; private set; }

    private void Awake() {
        // A second manager destroys its own GameObject, so Instance stays on the first one.
        if(!Instance) {
            Instance = this;
        }
        else {
            Destroy(gameObject);
        }
        // MyIP stays null until the lookup finishes, and its port comes from GetCustomPort, not
        // from any server port.
        StartCoroutine(IEGetPublicIP((IPAddress ctx) => MyIP = new IPEndPoint(ctx, GetCustomPort())));
        DontDestroyOnLoad(gameObject);
    }

    private void Update() {
        try {
            // Drains every queued job each frame. An ObjectDisposedException from one job stops
            // the drain, and the remaining jobs wait for the next frame.
            while(jobQueue.TryDequeue(out Action job)) {
                job.Invoke();
            }
        }
        catch(ObjectDisposedException err) {
            Debug.Log(err);
        }
    }

    public static void StartServer(int port) {
        Debug.Log("Created server");
        Instance.server = new Server(port, Instance);
        // The host takes ID 100, and Server.GetFreeID gives clients IDs from 101 up.
        MyID = 100;
    }
    public static void StartClient(Connection connection) {
        Debug.Log("Created client");
        Instance.client = new Client(connection, Instance);
    }

    public static void AddJob(Action job) {
        Instance.jobQueue.Enqueue(job);
    }

    public static void SendUDPMessage(byte[] data) {
        // The host sends the datagram to every client, while a client sends only to its server.
        if(IsServer) {
            Server.SendUDPAll(data);
        }
        else {
            Client.SendUDP(data);
        }
    }

    /// <summary>
    /// Both threads use localEndPoint and send the same connectionMessage. Each then waits for one
    /// reply and queues returnValues with its connected socket and the reply trimmed to the
    /// received length.
    /// </summary>
    public static void StartConnectionThreads(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, Byte[] connectionMessage, Action<Socket, Byte[]> returnValues) {
        if(Instance.con_listenThread != null) CloseConnectionThreads(); //end an attempt that is still running
        Instance.con_listenThread = new Thread(new ThreadStart(() => {
            Thread.CurrentThread.IsBackground = true;

            Socket tcpSocket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try {
                tcpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); //the send thread binds the same end point
                Debug.Log("[ListenThread] Bind LocalEndPoint: " + localEndPoint);
                tcpSocket.Bind(localEndPoint);
                tcpSocket.Listen(10);

                Debug.Log("[ListenThread] Waiting for a new connection...");
                Socket handler = tcpSocket.Accept();
                Debug.Log("[ListenThread] Connected to: " + handler.RemoteEndPoint);

                handler.Send(connectionMessage);
                Debug.Log("[ListenThread] Sent message to connect: " + remoteEndPoint);

                //wait for response - otherwise the connection is not considered established
                Byte[] data = new Byte[1024];
                // Receive returns the byte count, so the resize trims the 1024-byte buffer to the
                // reply; for example, a 12-byte reply leaves a 12-byte array.
                Array.Resize(ref data, handler.Receive(data));
                Debug.Log("[ListenThread] Got a message");

                //send data to main thread so that the socket can be saved, even though this thread is closed afterwards
                AddJob(() => returnValues.Invoke(handler, data));
            }
            catch(Exception err) {
                Debug.Log(err.ToString());
            }
            finally {
                // Only the listening socket is closed here; the accepted handler is passed on to
                // the callback.
                tcpSocket.Close();
            }
        }));
        Instance.con_listenThread.Start();

        Instance.con_sendThread = new Thread(new ThreadStart(() => {
            Thread.CurrentThread.IsBackground = true;

            Socket tcpSocket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try {
                // The bind is skipped when the remote address equals this machine's LAN address,
                // so the OS picks the local port for that connection.
                if(!CompareIPs(remoteEndPoint.Address, GetLANIP())) {
                    tcpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); //the listen thread binds the same end point
                    Debug.Log("[SendThread] tries to bind to " + localEndPoint);
                    tcpSocket.Bind(localEndPoint);
                }
                Debug.Log("[SendThread] tries to connect to " + remoteEndPoint);
                tcpSocket.Connect(remoteEndPoint);
                Debug.Log("[SendThread] Connected to: " + tcpSocket.RemoteEndPoint);
                tcpSocket.Send(connectionMessage);
                Debug.Log("[SendThread] Sent message to connect: " + remoteEndPoint);
                Byte[] data = new Byte[1024];
                Array.Resize(ref data, tcpSocket.Receive(data));
                Debug.Log("[SendThread] Got a message");
                AddJob(() => returnValues.Invoke(tcpSocket, data));
            }
            catch(Exception err) {
                Debug.Log(err.ToString());
                if(!tcpSocket.Connected) tcpSocket.Close(); //one that connected may be handed on already
            }
        }));
        Instance.con_sendThread.Start();
    }

    public static void CloseConnectionThreads() {
        // StartConnectionThreads sets both threads together, so a non-null listen thread means a
        // send thread is also set.
        Instance.con_sendThread.Abort();
        Instance.con_listenThread.Abort();
    }

    public static int GetCustomPort() {
        string[] ipString = GetLANIP().ToString().Split('.');
        // Adds the last octet of the LAN IPv4 address to 50000; for example, an address ending in
        // .23 gives port 50023, and the loopback fallback gives 50001.
        return int.Parse(ipString[ipString.Length - 1]) + 50000;
    }

    public static IEnumerator IEGetPublicIP(Action<IPAddress> ipRef) {
        UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");

        yield return myExtIPWWW.SendWebRequest();
        string s = myExtIPWWW.downloadHandler.text;
        // Resulting string will be something like...
        //
        // <html><head><title>Current IP Check</title></head><body>Current IP Address: 203.0.113.19</body></html>
        //
        s = s.Substring(s.IndexOf(":") + 1);
        // Keeps the text between the first colon and the next '<'. With no '<', Math.Max makes the
        // length 0 and the result is empty, so TryParse fails and the LAN address is used.
        s = s.Substring(0, Math.Max(s.IndexOf("<"), 0));
        ipRef(IPAddress.TryParse(s.Trim(), out IPAddress ip) ? ip : GetLANIP()); //the LAN address when the page fails
    }

    public static IPAddress GetLANIP() {
        // Returns the host's first IPv4 address, skipping IPv6, and falls back to loopback when
        // there is none.
        foreach(var ip in Dns.GetHostAddresses(Dns.GetHostName()))
            if(ip.AddressFamily == AddressFamily.InterNetwork)
                return ip;

        return IPAddress.Parse("127.0.0.1");
    }

    public static void CloseConnections() {
        if(Server != null) {
            Server.Close();
        }
        if(Client != null) {
            Client.Close();
        }
        // Both references are cleared even when they are already null, so IsServer reads false
        // afterwards.
        Instance.client = null;
        Instance.server = null;
    }

    public static bool CompareIPEndPoints(IPEndPoint first, IPEndPoint second) {
        // Returns true only when the text forms match, so both address and port must match; each
        // call is logged.
        bool b = first.ToString().Equals(second.ToString());
        Debug.Log("Compare endpoints: " + first.ToString() + " to " + second + " = " + b.ToString());
        return b;
    }
    public static bool CompareIPs(IPAddress first, IPAddress second) {
        bool b = first.ToString().Equals(second.ToString());
        Debug.Log("Compare: " + first.ToString() + " to " + second + " = " + b.ToString());
        return b;
    }
    void OnApplicationQuit() {
        CloseConnections();
    }
}
