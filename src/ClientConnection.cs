/*
 * Wraps one joined player's accepted TCP socket. The constructor starts a thread that receives up
 * to 1024 bytes at a time and queues each chunk through NetworkManager.AddJob, so
 * Server.ReadTCPMessage parses it on the main thread. When the loop ends, a queued job disconnects
 * the client only if isConnected is still true, so a connection that Close has already cleared is
 * not disconnected again. Close removes the player's scene object, lobby entry and server map
 * entry before shutting the socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ClientConnection {
    public bool isConnected;
    Thread thread;
    Socket tcpSocket;
    Server server;

    public EndPoint endPoint;
    public Player player;

    public ClientConnection(Socket handler, Server server, Player player) {
        this.tcpSocket = handler;
        this.server = server;
        this.player = player;
        endPoint = handler.RemoteEndPoint;
        StartTCPListenThread();
    }

    private void StartTCPListenThread() {
        isConnected = true;
        thread = new Thread(new ThreadStart(() => {
            Debug.Log("Server started a new ClientConnection thread");

            try {
                while(isConnected) {
                    // A fresh buffer is needed for each receive because the queued job captures
                    // this array and runs later; a shared buffer would be overwritten by the next
                    // Receive before it was read.
                    Byte[] data = new Byte[1024];
                    Debug.Log("Waiting to recieve message from " + player.name);
                    int dataLength = tcpSocket.Receive(data);
                    if(dataLength == 0) break; // the player closed the connection
                    Debug.Log("Recieved message from: " + player.name);

                    NetworkManager.AddJob(() => {
                        server.ReadTCPMessage(data, dataLength, tcpSocket.RemoteEndPoint);
                    });
                }
            }
            catch(Exception err) {
                Debug.Log(err);
            }
            NetworkManager.AddJob(() => { if(isConnected) server.HandleClientDisconnection((IPEndPoint)endPoint); }); //the connection ended without a disconnection message
        }));
        thread.Start();
    }

    public void TCPSend(byte[] data) {
        // Empty payloads and a missing socket are dropped without sending anything.
        if(data.Length == 0 || tcpSocket == null) return;
        tcpSocket.Send(data);
    }

    public void Close() {
        if(player.networkPlayerController != null) {
            player.networkPlayerController.Destroy();
        }
        if(Lobby.Exists) {
            Lobby.LobbyRoom.RemovePlayer(player.id);
        }
        // Uses the end point saved at construction, which stays readable after the socket is
        // closed.
        NetworkManager.Server.Clients.Remove(endPoint);
        tcpSocket.Shutdown(SocketShutdown.Both);
        tcpSocket.Close();
        thread.Abort();
        isConnected = false;
    }

    public void Kick() {
        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ServerDisconnection();
        TCPSend(writer.AsArray());
        // The disconnection message has to go out before Close shuts the socket down.
        Close();
    }
}
