/*
 * Drives an Animator's head look-at IK toward a point, by default one unit up and forward from the
 * start position.
 */
using UnityEngine;

public class IKHandler : MonoBehaviour
{
    private Vector3 lookAt;

    [SerializeField]
    private Animator animator;

    private void Start()
    {
        lookAt = transform.position + transform.up + transform.forward;
    }

    public void SetLookAt(Vector3 position)
    {
        lookAt = position;
    }

    private void OnAnimatorIK(int layerIndex)
    {
        animator.SetLookAtWeight(1f);
        animator.SetLookAtPosition(lookAt);
    }
}
