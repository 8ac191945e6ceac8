using UnityEngine;

public class IKHandler : MonoBehaviour
{
    private Vector3 lookAt;

    [SerializeField]
    private Animator animator;

    private void Start()
    {
        lookAt = base.transform.position + base.transform.up + base.transform.forward;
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
