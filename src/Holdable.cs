/*
 * Lets an object be picked up and dropped. Picking up freezes its physics and turns interaction
 * off. Dropping unparents it, restores physics and turns interaction back on after a short
 * cooldown.
 */
using System.Collections;
using UnityEngine;

public class Holdable : MonoBehaviour
{
    private Rigidbody rb;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
    }

    public void PickUp()
    {
        PlayerController.PickUp(this);
        // Reset after PlayerController.PickUp(this), so the pose is relative to whatever parent
        // that call leaves.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        rb.isKinematic = true;
        GetComponent<Interactable>().SetInteractable(isInteractable: false);
    }

    public void Drop(Vector3 dropPos)
    {
        // Interaction stays off for 0.2 seconds so the dropped object cannot be grabbed again at
        // once.
        StartCoroutine(InteractionCooldown(0.2f));
        transform.parent = null;
        transform.position = dropPos;
        rb.isKinematic = false;
    }

    public void Drop(Vector3 dropPos, Vector3 velocity)
    {
        Drop(dropPos);
        rb.AddForce(velocity, ForceMode.VelocityChange);
    }

    private IEnumerator InteractionCooldown(float cooldownTime)
    {
        Interactable interactable = GetComponent<Interactable>();
        interactable.SetInteractable(isInteractable: false);
        yield return new WaitForSeconds(cooldownTime);
        interactable.SetInteractable(isInteractable: true);
    }
}
