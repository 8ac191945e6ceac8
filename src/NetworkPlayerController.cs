/*
 * Moves a remote player's model smoothly toward the latest network position and facing. It turns
 * the head through IKHandler and drives walk animations from each frame's movement.
 */
using UnityEngine;

public class NetworkPlayerController : NetworkObject
{
    private Vector3 lastPos;

    private Vector3 velocity;

    private Vector3 targetPosition;

    private Vector3 targetDirection;

    private Quaternion targetRotation;

    public float followSpeed;

    public float rotationSpeed;

    [Header("Animation")]
    [SerializeField]
    private Animator animator;

    [SerializeField]
    private Transform headBone;

    [SerializeField]
    private IKHandler ikHandler;

    private Vector3 lookAt;

    public Player player { get; private set; }

    private void Update()
    {
        // The step grows with distance but never below one unit's worth: followSpeed 5, distance 4
        // and a 0.02 s frame give a step of 0.4.
        float followStep = Time.deltaTime * followSpeed * Mathf.Clamp(Vector3.Distance(transform.position, targetPosition), 1f, float.PositiveInfinity);
        transform.position = Vector3.MoveTowards(transform.position, targetPosition, followStep);
        // Scales with the angle clamped to 1–180 degrees; the head look-at point moves at half
        // this step.
        float rotationStep = Time.deltaTime * rotationSpeed * Mathf.Clamp(Quaternion.Angle(transform.rotation, targetRotation), 1f, 180f);
        if (targetDirection != Vector3.zero)
        {
            lookAt = Vector3.MoveTowards(lookAt, headBone.position + targetDirection, rotationStep / 2f);
            ikHandler.SetLookAt(lookAt);
        }
        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, rotationStep);
        velocity = transform.position - lastPos;
        lastPos = transform.position;
        // Velocity is per-frame displacement, so values grow with its square: 0.01 forward per
        // frame gives 0.01 × 5 = 0.05 for Vertical.
        float animationSpeed = velocity.magnitude * 0.5f * 1000f;
        animator.SetFloat("Vertical", Vector3.Dot(velocity, transform.forward) * animationSpeed, 0.05f, Time.deltaTime);
        animator.SetFloat("Horizontal", Vector3.Dot(velocity, transform.right) * animationSpeed, 0.05f, Time.deltaTime);
    }

    public void SetPositionRotation(Vector3 position, Vector3 lookRotation)
    {
        targetPosition = position;
        if (lookRotation != targetDirection && lookRotation != Vector3.zero)
        {
            targetDirection = lookRotation;
            // Only the yaw is kept, so the body stays upright; a zero or unchanged direction keeps
            // the previous rotation.
            targetRotation = Quaternion.Euler(new Vector3(0f, Quaternion.LookRotation(lookRotation).eulerAngles.y, 0f));
        }
    }

    public void SetPlayer(Player player)
    {
        this.player = player;
        id = player.id;
    }

    public void Destroy()
    {
        Object.Destroy(gameObject);
    }
}
