using UnityEngine;

public class NetworkObject : MonoBehaviour
{
    public int id;

    public void SetPosition(Vector3 position)
    {
        base.transform.position = position;
    }
}
