// Stand-in of the Unity engine, not Unity itself: UnityEvent, the UI and TextMeshPro components that keep
// their text, colour and state, the pointer handler interfaces, and PlayerInput with "send messages".
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public class UnityEvent
	{
		internal List<UnityAction> calls = new List<UnityAction>();
		public void AddListener(UnityAction call) => calls.Add(call);

		public void Invoke()
		{
			foreach (UnityAction call in calls.ToList())
			{
				call();
			}
		}
	}
}

namespace UnityEngine.UI
{
	public class Selectable : MonoBehaviour
	{
		public bool interactable = true;
	}

	public class Button : Selectable
	{
		public UnityEvent onClick = new UnityEvent();
	}

	public class InputField : Selectable
	{
		public string text = "";
	}

	public class Graphic : MonoBehaviour
	{
		public Color color = Color.white;
	}

	public class Image : Graphic { }
}

namespace TMPro
{
	public class TextMeshProUGUI : UnityEngine.UI.Graphic
	{
		public string text = "";
	}
}

namespace UnityEngine.EventSystems
{
	public class PointerEventData { }
	public interface IEventSystemHandler { }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.InputSystem
{
	public class InputValue
	{
		internal object value;
		public TValue Get<TValue>() where TValue : struct => value is TValue v ? v : default;
	}

	public class PlayerInput : MonoBehaviour
	{
		// Action map name to the names of its actions.
		public Dictionary<string, string[]> actionMaps = new Dictionary<string, string[]>();
		public string currentActionMap { get; private set; }

		public void SwitchCurrentActionMap(string mapName) => currentActionMap = mapName;

		// An action of the current map is sent to the object's behaviours as On<Action>, as "send messages" does.
		public bool Perform(string action, object value = null)
		{
			if (currentActionMap == null || !actionMaps[currentActionMap].Contains(action))
			{
				return false;
			}
			foreach (MonoBehaviour m in gameObject.components.OfType<MonoBehaviour>().ToList())
			{
				Engine.Send(m, "On" + action, new InputValue { value = value });
			}
			return true;
		}
	}
}
