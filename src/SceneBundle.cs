/*
 * An editor-created asset listing scenes, each with a name and whether LoadingScreen loads it
 * additively or singly.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SceneBundle", menuName = "ScriptableObjects/SceneBundle", order = 1)]
public class SceneBundle : ScriptableObject
{
	public SceneItem[] Scenes;

	[System.Serializable]
	public struct SceneItem
	{
		public enum LoadType { Standard, Addative}
		public LoadType loadType;

		public string sceneName;
	}
}
