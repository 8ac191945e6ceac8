/*
 * Carries a network id and sets the object's world position directly.
 */
using UnityEngine;

public class NetworkObject : MonoBehaviour
{
    public int id;

    public void SetPosition(Vector3 position)
    {
        transform.position = position;
    }
}
