/*
 * Drives the single local player: a small state machine picks which input action map is active and
 * what Update does each frame. In Moving it turns the body and camera, walks the
 * CharacterController, raycasts for interactables and, when online, sends position and look
 * direction by UDP every frame; in Lockpicking the camera X input turns the active padlock. Input
 * callbacks store the latest vectors, which the update reads. Static helpers let other objects
 * switch state, hand over a padlock or attach a held item.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerController : MonoBehaviour
{
	private static PlayerController Instance;

	public float walkSpeed = 1f;
	public float sensitivity = 1f;

	public State state;

	public bool online = false;

	#region Lockpicking
	private Padlock activePadlock;
	#endregion

	public enum State { None, Moving, Lockpicking, Paused }

	#region Movement Variables
	float camVertRot;
	public Vector2 cameraVerticalClamp;
	#endregion

	#region References
	[Header("References")]
	public Camera cam;
	public Light torch;
	public Transform leftHand;

	public static Transform Transform { get { return Instance.transform; } }
	public static Transform LeftHand { get { return Instance.leftHand; } }

	CharacterController cc;
	PlayerInput playerInput;
	#endregion
	#region Input
	public Vector2 movementInput { get; private set; }
	public Vector2 cameraInput { get; private set; }
	#endregion

	#region Interaction
	Interactable interactable;
	public Holdable heldItem;
	#endregion

	NetworkWriter writer = new NetworkWriter();

	private void Awake()
	{
		if (!Instance)
		{
			Instance = this;
		}
		else
		{
			Destroy(gameObject);
		}

		cc = GetComponent<CharacterController>();
		playerInput = GetComponent<PlayerInput>();
	}

	private void Start()
	{
		ChangeState(State.Moving);
	}

	void Update()
    {
		UpdateState();
	}

	/// <summary>
	/// Runs the old state's exit step, stores the new state, then sets cursor and action map; None
	/// changes neither, and Lockpicking leaves the cursor as it was.
	/// </summary>
	public static void ChangeState(State newState)
	{
		PlayerController.Instance.ExitState(Instance.state);
		Instance.state = newState;

		switch (newState)
		{
			case State.Moving:
				GameManager.ToggleCursor(false);
				PlayerController.Instance.playerInput.SwitchCurrentActionMap("Moving");
				break;
			case State.Lockpicking:
				PlayerController.Instance.playerInput.SwitchCurrentActionMap("Lockpicking");
				break;
			case State.Paused:
				GameManager.ToggleCursor(true);
				PlayerController.Instance.playerInput.SwitchCurrentActionMap("UI");
				break;
		}
	}

	#region State Functions
	private void UpdateState()
	{
		switch(state)
		{
			case State.Moving:
				CameraMovementUpdate();
				MovementUpdate();
				InteractionUpdate();

				if (online)
				{
					// The writer is reused, so it is cleared before each datagram.
					writer.Clear();
					writer.WriteUDPDatagram_Movement(transform.position, cam.transform.forward);
					NetworkManager.SendUDPMessage(writer.AsArray());
				}

				break;
			case State.Lockpicking:
				// Lockpicking is expected to be entered through StartLockpicking, which sets
				// activePadlock first.
				activePadlock.Rotate(cameraInput.x);
				break;
			case State.Paused:
				
				break;
		}
	}
	private void ExitState(State oldState)
	{
		switch (oldState)
		{
			case State.Moving:
				break;
			case State.Lockpicking:
				break;
			case State.Paused:
				break;
		}
	}
	#endregion

	#region Input Functions
	public void OnMove(InputValue value)
	{
		movementInput = value.Get<Vector2>();
	}
	public void OnCameraMove(InputValue value)
	{
		cameraInput = value.Get<Vector2>();
	}

	/// <summary>
	/// Order matters: leaving lockpicking comes first, then dropping a held item, then interacting,
	/// so with an item held, looking at an interactable drops the item.
	/// </summary>
	public void OnInteract()
	{
		Debug.Log("Interact! " + state.ToString());

		if (state == State.Lockpicking)
		{
			ChangeState(State.Moving);
		}
		else if (heldItem != null)
		{
			DropHeldItem();
		}
		else if (interactable != null)
		{
			interactable.Interact();
		}


	}
	public void OnUse()
	{
		Debug.Log("Use!");
		torch.enabled = !torch.enabled;
	}
	public void OnPause()
	{
		Debug.Log("Pause!");
		GameManager.PauseMenu.Toggle(true);
		ChangeState(State.Paused);
	}
	public void OnUnpause()
	{
		Debug.Log("Unpause!");
		GameManager.PauseMenu.Toggle(false);
		ChangeState(State.Moving);
	}

	#endregion

	#region Movement Functions
	void MovementUpdate()
	{
		Vector3 movement = (transform.forward * movementInput.y) + (transform.right * movementInput.x);

		// Speed is scaled by 1000 and frame time before SimpleMove, so walkSpeed 1 at 60 fps
		// passes about 16.7.
		cc.SimpleMove(movement * walkSpeed * 1000 * Time.deltaTime);
	}
	void CameraMovementUpdate()
	{
		transform.Rotate(Vector3.up, cameraInput.x * sensitivity * Time.deltaTime);

		// The vertical angle is accumulated and clamped between cameraVerticalClamp.x and .y, then
		// negated because a positive X rotation tilts the camera down.
		camVertRot = Mathf.Clamp(camVertRot + cameraInput.y * sensitivity * Time.deltaTime, cameraVerticalClamp.x, cameraVerticalClamp.y);
		cam.transform.localEulerAngles = new Vector3(-camVertRot, 0f);
	}
	#endregion

	#region Interaction Functions
	void InteractionUpdate()
	{
		// Rays reach 2 units from the camera. Switching targets unhighlights the old one, the
		// current one is re-highlighted every frame with whether the hand is empty, and losing the
		// target clears it.
		if(Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 2f))
		{
			Interactable newInteractable = hit.transform.gameObject.GetComponent<Interactable>();
			if (newInteractable)
			{
				if (interactable)
				{
					if (newInteractable != interactable)
					{
						interactable.Highlight(false);
						interactable = newInteractable;
					}

					interactable.Highlight(true, heldItem == null);
				}
				else
				{
					interactable = newInteractable;

					interactable.Highlight(true, heldItem == null);
				}
			}
			else if (interactable)
			{
				interactable.Highlight(false);
				interactable = null;
			}
		}
		else if (interactable)
		{
			interactable.Highlight(false);
			interactable = null;
		}
	}
	#endregion

	public static void StartLockpicking(Padlock padlock)
	{
		Instance.activePadlock = padlock;
		ChangeState(State.Lockpicking);
	}

	public static void PickUp(Holdable holdable)
	{
		Instance.heldItem = holdable;
		// Parenting to the left hand makes the item follow it.
		holdable.transform.parent = PlayerController.LeftHand;
	}

	void DropHeldItem()
	{
		// Dropped one unit ahead of the camera and thrown with 1.5 times the controller's
		// velocity.
		heldItem.Drop(cam.transform.position + cam.transform.forward, cc.velocity * 1.5f);
		heldItem = null;
	}
}
