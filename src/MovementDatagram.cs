/// <summary>
/// Writes a network object's world position to a writer and reads one back into the object.
/// </summary>
public class MovementDatagram
{
    public static void Pack(NetworkObject networkObject, NetworkWriter writer)
    {
        writer.Write(networkObject.transform.position);
    }

    public static void Unpack(NetworkObject networkObject, NetworkReader reader)
    {
        networkObject.SetPosition(reader.ReadVector3());
    }
}
