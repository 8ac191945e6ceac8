/*
 * Sways an arm model against camera movement. Each frame it turns the controller's camera input
 * into a clamped position offset and a clamped rotation. It then eases the local transform toward
 * those, added on top of the pose captured in Start.
 */
using UnityEngine;

public class ArmSway : MonoBehaviour
{
    [Header("Position")]
    public float pos_Amount;

    public float pos_MaxAmount;

    public float pos_SmoothAmount;

    [Header("Rotation")]
    public float rot_Amount;

    public float rot_MaxAmount;

    public float rot_SmoothAmount;

    [Header("References")]
    public PlayerController controller;

    private Vector3 initialPosition;

    private Quaternion initialRotation;

    /// <summary>
    /// Reads as zero unless the controller is Moving, so in any other state the arm eases back to
    /// its rest pose.
    /// </summary>
    private Vector2 cameraInput
    {
        get
        {
            if (controller.state != PlayerController.State.Moving)
            {
                return Vector2.zero;
            }
            return controller.cameraInput;
        }
    }

    private void Start()
    {
        initialPosition = transform.localPosition;
        initialRotation = transform.localRotation;
    }

    private void Update()
    {
        PositionUpdate();
        RotationUpdate();
    }

    private void PositionUpdate()
    {
        // The offset runs opposite to the input and is clamped per axis before scaling: input x 3,
        // max 1, amount 0.02 gives an x offset of -0.02.
        Vector3 targetPosition = new Vector3(Mathf.Clamp(-cameraInput.x, -pos_MaxAmount, pos_MaxAmount), Mathf.Clamp(-cameraInput.y, -pos_MaxAmount, pos_MaxAmount)) * pos_Amount;
        transform.localPosition = Vector3.Lerp(transform.localPosition, targetPosition + initialPosition, Time.deltaTime * pos_SmoothAmount);
    }

    private void RotationUpdate()
    {
        // Vertical input becomes pitch and negated horizontal input becomes yaw, each clamped to
        // rot_MaxAmount before scaling into degrees.
        Quaternion targetRotation = Quaternion.Euler(new Vector3(Mathf.Clamp(cameraInput.y, -rot_MaxAmount, rot_MaxAmount), Mathf.Clamp(-cameraInput.x, -rot_MaxAmount, rot_MaxAmount)) * rot_Amount);
        transform.localRotation = Quaternion.Lerp(transform.localRotation, targetRotation * initialRotation, Time.deltaTime * rot_SmoothAmount);
    }
}
