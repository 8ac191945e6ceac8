// Stand-in of the Unity engine, not Unity itself: the built-in components that the game's scripts use.
// They keep what is set on them; nothing is rendered or played. Physics is a ray against sphere colliders,
// and a character controller that moves without collisions.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Camera : Behaviour { }
	public class Light : Behaviour { }
	public class AudioClip : Object { }

	public class AudioSource : Behaviour
	{
		public float pitch = 1;
		public void PlayOneShot(AudioClip clip) { }
	}

	public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

	public class Rigidbody : Component
	{
		public bool isKinematic;
		public Vector3 velocity;

		// Only the velocity change that the game asks for.
		public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
	}

	public class CharacterController : Component
	{
		public Vector3 velocity { get; private set; }

		public bool SimpleMove(Vector3 speed)
		{
			speed.y = 0;
			velocity = speed;
			transform.position += speed * Time.deltaTime;
			return true;
		}
	}

	public class Collider : Component { }

	public class SphereCollider : Collider
	{
		public float radius = 0.5f;
	}

	public struct RaycastHit
	{
		public Transform transform;
		public float distance;
	}

	public static class Physics
	{
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit { distance = float.PositiveInfinity };
			Vector3 d = direction.normalized;
			foreach (SphereCollider c in Engine.Objects(true).Select(g => g.GetComponent<SphereCollider>()).Where(c => c != null))
			{
				Vector3 oc = origin - c.transform.position;
				float b = Vector3.Dot(oc, d), outside = Vector3.Dot(oc, oc) - c.radius * c.radius, disc = b * b - outside;
				float t = -b - (float)System.Math.Sqrt(disc);
				if (outside > 0 && disc >= 0 && t >= 0 && t <= maxDistance && t < hitInfo.distance)
				{
					hitInfo = new RaycastHit { transform = c.transform, distance = t };
				}
			}
			return hitInfo.transform != null;
		}
	}

	public class Material : Object
	{
		readonly Dictionary<string, int> ints = new Dictionary<string, int>();
		public void SetInt(string property, int value) => ints[property] = value;
		public int GetInt(string property) => ints.TryGetValue(property, out int value) ? value : 0;
	}

	public class Renderer : Component
	{
		public Material[] materials = new Material[0];
	}

	public class MeshRenderer : Renderer { }

	public class Animator : Behaviour
	{
		readonly Dictionary<string, float> floats = new Dictionary<string, float>();
		public Vector3 lookAtPosition;
		public float lookAtWeight;

		public void SetFloat(string name, float value, float dampTime, float deltaTime) => floats[name] = value;
		public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0;
		public void SetLookAtWeight(float weight) => lookAtWeight = weight;
		public void SetLookAtPosition(Vector3 position) => lookAtPosition = position;
	}
}
