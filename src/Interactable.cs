/*
 * Marks an object the player can use. Interact clears the highlight and fires OnInteract.
 * Highlight writes highlight and canInteract flags into each material of the renderer.
 */
using UnityEngine;
using UnityEngine.Events;

public class Interactable : MonoBehaviour
{
    public UnityEvent OnInteract;

    public bool isInteractable { get; private set; } = true;

    public MeshRenderer _renderer;

    private void Awake()
    {
        // Falls back to this object's MeshRenderer; with none, Highlight does nothing.
        if (_renderer == null)
        {
            _renderer = GetComponent<MeshRenderer>();
        }
        Highlight(isActive: false);
    }

    public void SetInteractable(bool isInteractable)
    {
        this.isInteractable = isInteractable;
        if (!isInteractable)
        {
            Highlight(isActive: false);
        }
    }

    public void Highlight(bool isActive)
    {
        Highlight(isActive, canInteract: true);
    }

    public void Highlight(bool isActive, bool canInteract)
    {
        if (_renderer != null)
        {
            Material[] materials = _renderer.materials;
            foreach (Material material in materials)
            {
                // The highlight flag changes only while interactable, but canInteract is written
                // every time.
                if (isInteractable)
                {
                    material.SetInt("highlight", isActive ? 1 : 0);
                }
                material.SetInt("canInteract", canInteract ? 1 : 0);
            }
        }
    }

    public void Interact()
    {
        Highlight(isActive: false);
        OnInteract.Invoke();
    }
}
