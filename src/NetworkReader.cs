/*
 * Reads values in order from a received byte buffer held as a queue, counting Length down as bytes
 * are consumed. Every byte read is also copied into recentDatagram, so DequeueReadBuffer can
 * return the raw bytes of the message just parsed; the server uses this to forward movement
 * updates unchanged. Reads past Length log a message and return zero-filled bytes instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class NetworkReader {
    private Queue<byte> data;
    public int Length { get; private set; }
    public Byte[] Data { get { return data.ToArray(); } }

    List<byte> recentDatagram = new List<byte>();

    public NetworkReader(Byte[] data, int dataLength) {
        this.data = new Queue<byte>(data);
        // Length counts only dataLength bytes, even though the queue holds the whole buffer, so
        // trailing bytes are never read.
        Length = dataLength;
    }

    public int ReadInt32() {
        return BitConverter.ToInt32(Dequeue(sizeof(int)), 0);
    }
    public float ReadFloat() {
        return BitConverter.ToSingle(Dequeue(sizeof(float)), 0);
    }
    public Vector3 ReadVector3() {
        return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
    }
    public string ReadString() {
        int stringLength = ReadInt32();
        // A negative or oversized prefix is clamped to 0..Length, so a bad length reads what
        // remains instead of throwing.
        if(stringLength < 0 || stringLength > Length) {
            Debug.Log("Out of bytes!");
            stringLength = Mathf.Clamp(stringLength, 0, Length);
        }
        return Encoding.UTF8.GetString(Dequeue(stringLength));
    }

    private byte[] Dequeue(int range) {
        byte[] b = new byte[range];
        // Stops at the end of the counted bytes; the rest of b stays zero, so BitConverter still
        // gets a full-size array.
        for(int i = 0; i < range; i++) {
            if(Length < 1) {
                Debug.Log("Out of bytes!");
                break;
            }

            b[i] = data.Dequeue();
            Length--;
        }
        recentDatagram.AddRange(b);
        return b;
    }

    public Byte[] DequeueReadBuffer() {
        Byte[] b = recentDatagram.ToArray();
        recentDatagram.Clear();

        return b;
    }

    public void ReadDatagram_Movement(NetworkPlayerController networkPlayerController) {
        Vector3 pos = ReadVector3();
        Vector3 look = ReadVector3();
        networkPlayerController.SetPositionRotation(pos, look);
    }
}
