// Stand-in of the Unity engine, not Unity itself: the object model (Object, GameObject, Component,
// Transform, MonoBehaviour) that the game's scripts call, run by Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool destroyed;
		internal virtual bool IsDestroyed => destroyed;

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o.IsDestroyed;
		public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !IsNull(o);
		public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
		public override int GetHashCode() => base.GetHashCode();
		public override string ToString() => name;

		public static void Destroy(Object o) => Engine.destroyQueue.Add(o);

		/// <summary>
		/// Unity's DontDestroyOnLoad only works for root GameObjects or components on them, while
		/// this stub moves the hierarchy root of whatever it is given.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) => Root(o).transform.root.gameObject.scene = Engine.dontDestroyScene;

		public static T FindObjectOfType<T>() where T : Object => Engine.Objects(true).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);

		public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			T copy = Clone(original, parent);
			Engine.Activate(Root(copy));
			return copy;
		}
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			T copy = Clone(original, null);
			Root(copy).transform.position = position;
			Root(copy).transform.rotation = rotation;
			Engine.Activate(Root(copy));
			return copy;
		}

		static GameObject Root(Object o) => o as GameObject ?? ((Component)o).gameObject;

		// Copies the original's whole object with its children and components; serialized fields that point
		// inside the original point at the copy's counterparts, as the engine does.
		static T Clone<T>(T original, Transform parent) where T : Object
		{
			var map = new Dictionary<Object, Object>();
			GameObject source = Root(original);
			GameObject copy = CopyObject(source, map);
			copy.name = source.name + "(Clone)";
			copy.transform.SetParent(parent, false);
			foreach (var pair in map.ToList())
			{
				if (pair.Key is Component from && !(from is Transform))
				{
					CopyFields(from, (Component)pair.Value, map);
				}
			}
			return (T)map[original];
		}

		static GameObject CopyObject(GameObject source, Dictionary<Object, Object> map)
		{
			var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
			map[source] = copy;
			map[source.transform] = copy.transform;
			copy.transform.localPosition = source.transform.localPosition;
			copy.transform.localRotation = source.transform.localRotation;
			foreach (Component c in source.components.Where(c => !(c is Transform)))
			{
				map[c] = copy.AddComponent(c.GetType(), false);
			}
			foreach (Transform child in source.transform)
			{
				CopyObject(child.gameObject, map).transform.SetParent(copy.transform, false);
			}
			return copy;
		}

		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			if (from is Behaviour b)
			{
				((Behaviour)to).enabled = b.enabled;
			}
			for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					// Here any public or SerializeField field is copied whatever its type, and a
					// list, dictionary or array of non-Object elements stays one instance shared
					// by both copies; Unity copies only serializable types, gives the clone its
					// own list or array, and leaves a Dictionary to the clone's own initializer.
					if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly)
					{
						f.SetValue(to, MapValue(f.GetValue(from), map));
					}
				}
			}
		}

		static object MapValue(object value, Dictionary<Object, Object> map)
		{
			if (value is Object o && !ReferenceEquals(o, null) && map.TryGetValue(o, out Object mapped))
			{
				return mapped;
			}
			if (value is Object[] array)
			{
				Array copy = (Array)array.Clone();
				for (int i = 0; i < array.Length; i++)
				{
					copy.SetValue(MapValue(array[i], map), i);
				}
				return copy;
			}
			if (value is UnityEvent e)
			{
				var copy = new UnityEvent();
				foreach (UnityAction call in e.calls)
				{
					// Every listener is copied, retargeted when its target lies inside the
					// original; Unity carries only persistent listeners to a clone, so listeners
					// added with AddListener are not copied there.
					copy.AddListener(call.Target is Object target && map.ContainsKey(target) ? (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), map[target], call.Method) : call);
				}
				return copy;
			}
			return value;
		}
	}

	public class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		internal Scene scene;
		public Transform transform { get; }
		public bool activeSelf { get; internal set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			transform = new Transform { gameObject = this };
			components.Add(transform);
			scene = Engine.activeScene;
			Engine.roots.Add(this);
		}

		public void SetActive(bool value)
		{
			bool was = activeInHierarchy;
			activeSelf = value;
			if (was != activeInHierarchy)
			{
				if (value)
				{
					Engine.Activate(this);
				}
				else
				{
					Engine.Deactivate(this);
				}
			}
		}

		public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T), !Engine.loading);

		internal Component AddComponent(Type type, bool awake)
		{
			var c = (Component)Activator.CreateInstance(type);
			c.gameObject = this;
			foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType == typeof(UnityEvent) && f.GetValue(c) == null))
			{
				f.SetValue(c, new UnityEvent());	// as the engine's serializer creates them
			}
			// The name is copied once, so a later rename parts them, as for a clone's root,
			// renamed after its components are made; in Unity a component's name is always its
			// GameObject's.
			c.name = name;
			components.Add(c);
			if (awake)
			{
				Engine.Activate(this);
			}
			return c;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		internal override bool IsDestroyed => destroyed || gameObject.destroyed;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
	}

	public class Transform : Component, IEnumerable
	{
		Transform parentTransform;
		internal List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;

		public Transform parent { get => parentTransform; set => SetParent(value, true); }
		public Transform root => parentTransform == null ? this : parentTransform.root;
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			Vector3 pos = position;
			Quaternion rot = rotation;
			if (parentTransform != null)
			{
				parentTransform.children.Remove(this);
			}
			else
			{
				Engine.roots.Remove(gameObject);
			}
			if (newParent == null && !gameObject.destroyed)
			{
				Engine.roots.Add(gameObject);
			}
			parentTransform = newParent;
			newParent?.children.Add(this);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
			}
		}

		public Vector3 position
		{
			get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
			set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
		}
		public Quaternion rotation
		{
			get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
			set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
		}
		public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;

		public void Rotate(Vector3 axis, float angle) => rotation = rotation * Quaternion.AngleAxis(angle, axis);
	}

	public class Behaviour : Component
	{
		bool isEnabled = true;
		public bool enabled
		{
			get => isEnabled;
			set
			{
				isEnabled = value;
				if (this is MonoBehaviour m && m.awoken && gameObject.activeInHierarchy && m.enabledCalled != value)
				{
					m.enabledCalled = value;
					Engine.Send(m, value ? "OnEnable" : "OnDisable");
				}
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, enabledCalled, started;
		public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null)
			{
				routine.done = true;
			}
		}
	}

	public class ScriptableObject : Object
	{
		/// <summary>
		/// Only the constructor runs; Unity's CreateInstance also calls Awake and OnEnable and has
		/// no new() constraint.
		/// </summary>
		public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
	}

	[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public class SpaceAttribute : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
	[AttributeUsage(AttributeTargets.Class)]
	public class CreateAssetMenuAttribute : Attribute
	{
		public string fileName { get; set; }
		public string menuName { get; set; }
		public int order { get; set; }
	}
}
