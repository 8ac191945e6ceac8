/*
 * Builds an outgoing message by appending values to a growing byte list in BitConverter's machine
 * byte order, and AsArray copies the list out. Each WriteDatagram method fixes one message layout,
 * mostly an int message type followed by its fields, in the order NetworkReader reads them back.
 * Strings are written as an int byte count followed by UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class NetworkWriter {
    private List<Byte> data;
    public int Length { get { return data.Count; } }

    public NetworkWriter() {
        data = new List<Byte>();
    }

    public void Clear() {
        data.Clear();
    }

    public void Write(int data) {
        this.data.AddRange(BitConverter.GetBytes(data));
    }
    public void Write(float data) {
        this.data.AddRange(BitConverter.GetBytes(data));
    }
    /// <summary>
    /// A char takes two bytes, because BitConverter encodes it as UTF-16.
    /// </summary>
    public void Write(char data) {
        this.data.AddRange(BitConverter.GetBytes(data));
    }
    public void Write(string data) {
        byte[] name = Encoding.UTF8.GetBytes(data);
        // The prefix is the UTF-8 byte count, not the character count; for example, "Jo" writes 2
        // and then two bytes, six bytes in all.
        Write(name.Length);
        this.data.AddRange(name);
    }
    public void Write(Vector3 data) {
        Write(data.x);
        Write(data.y);
        Write(data.z);
    }

    public Byte[] AsArray() {
        return data.ToArray();
    }

    public void WriteDatagram_ServerConnection(int id, string name) {
        Write((int)MessageType.ServerConnection);
        Write((int)ServerConnetionType.Connection);
        Write(id);
        Write(name);
    }
    public void WriteDatagram_ServerConnectionConfirmation(int id, int port) {
        Write((int)MessageType.ServerConnection);
        Write((int)ServerConnetionType.ConnectionConfirmation);
        Write(id);
        Write(port);
    }
    /// <summary>
    /// Only the name is written, with no message-type prefix, because Server.HandleClientConnection
    /// reads it with ReadString alone.
    /// </summary>
    public void WriteDatagram_ClientConnection(string name) {
        Write(name);
    }
    public void WriteDatagram_ClientDisconnection() {
        Write((int)MessageType.ClientDisconnection);
    }
    public void WriteDatagram_ServerDisconnection(int id) {
        Write((int)MessageType.ServerDisconnection);
        Write(id);
    }
    public void WriteDatagram_ServerDisconnection() {
        Write((int)MessageType.ServerDisconnection);
        // Writes 100, the ID that StartServer gives the host.
        Write(100);
    }
    public void WriteUDPDatagram_Movement(Vector3 position, Vector3 lookDirection) {
        Write((int)MessageType.PositionRotationUpdate);
        // The sender's ID follows the type; the server skips it when reading but forwards the
        // bytes unchanged.
        Write(NetworkManager.MyID);
        Write(position);
        Write(lookDirection);
    }
}
