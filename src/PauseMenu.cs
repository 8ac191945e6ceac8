using UnityEngine;

public class PauseMenu : MonoBehaviour
{
	public void Toggle(bool isActive)
	{
		gameObject.SetActive(isActive);
	}
}
