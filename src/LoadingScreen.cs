/*
 * Keeps one persistent loading overlay, whose first child object is the visible panel, and offers
 * static calls to show it with a caption, hide it, and load scenes behind it. Scene loads run as
 * coroutines on the single instance: the overlay is shown, the loads are started, each frame
 * checks whether they have finished, then it is hidden. Every static member reads Instance, so an
 * instance must have woken first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

public class LoadingScreen : MonoBehaviour
{
	private static LoadingScreen Instance;

	private string standardDescription = "Loading...";
	[SerializeField] private TextMeshProUGUI loadingText;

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

		DontDestroyOnLoad(gameObject);
		// Hiding on wake makes the overlay start invisible in whatever scene it was placed.
		Hide();
	}

	#region Scene Loading Functions
	public static void LoadScene(string sceneName, string description)
	{
		Instance.StartCoroutine(IELoadScene(sceneName, description));
	}
	public static void LoadScene(SceneBundle bundle, string description)
	{
		Instance.StartCoroutine(IELoadScene(bundle, description));
	}

	public static IEnumerator IELoadScene(string sceneName, string description)
	{
		Show(description);
		var scene = SceneManager.LoadSceneAsync(sceneName);

		while (!scene.isDone)
		{
			yield return null;
		}

		Hide();
	}
	public static IEnumerator IELoadScene(SceneBundle bundle, string description)
	{
		Show(description);

		AsyncOperation[] operations = new AsyncOperation[bundle.Scenes.Length];
		for(int i = 0; i < bundle.Scenes.Length; i++)
		{
			// Addative maps to additive loading and any other value to single loading, which
			// replaces the loaded scenes.
			operations[i] = SceneManager.LoadSceneAsync(bundle.Scenes[i].sceneName, bundle.Scenes[i].loadType == SceneBundle.SceneItem.LoadType.Addative ? LoadSceneMode.Additive : LoadSceneMode.Single);
		}

		bool isDone;
		do
		{
			float progress = 0;
			isDone = true;
			foreach (var op in operations)
			{
				if (!op.isDone)
				{
					isDone = false;
				}

				progress += Mathf.Clamp01(op.progress / 0.9f / bundle.Scenes.Length);
			}

			yield return null;
		} while (!isDone);

		Hide();
	}
	#endregion

	#region Canvas Functions
	public static void Show()
	{
		Instance.loadingText.text = Instance.standardDescription;
		Instance.transform.GetChild(0).gameObject.SetActive(true);
	}
	public static void Show(string description)
	{
		Instance.loadingText.text = description;
		Instance.transform.GetChild(0).gameObject.SetActive(true);
	}
	public static void Hide()
	{
		Instance.transform.GetChild(0).gameObject.SetActive(false);
	}
	#endregion
}
