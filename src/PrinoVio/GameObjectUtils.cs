using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PrinoVio
{
	/// <summary>
	/// Hierarchy helpers, usable as extension methods (go.FindByName("Label")). Lookups by name
	/// search every descendant, inactive ones included, breadth first, so a direct child wins over
	/// a deeper object of the same name. A lookup that finds nothing returns null and, unless
	/// logIfMissing is false, logs a warning naming the root and the missing name (once per pair).
	/// InstantiateWithLocalization is in GameObjectUtils.Localization.cs, apart, as the only helper
	/// that needs the game's Localization.
	/// </summary>
	public static partial class GameObjectUtils
	{
		public static GameObject FindByName(this GameObject root, string name, bool logIfMissing = true)
		{
			if (root == null)
			{
				if (logIfMissing)
				{
					WarnOnce("no root to look for " + name + " in");
				}
				return null;
			}

			Queue<Transform> open = new Queue<Transform>();
			open.Enqueue(root.transform);
			while (open.Count > 0)
			{
				Transform t = open.Dequeue();
				for (int i = 0; i < t.childCount; ++i)
				{
					Transform child = t.GetChild(i);
					if (child.name == name)
					{
						return child.gameObject;
					}
					open.Enqueue(child);
				}
			}

			// Only when no descendant has the name does the root itself count.
			if (root.name == name)
			{
				return root;
			}

			if (logIfMissing)
			{
				WarnOnce(root.name + " has no child named " + name);
			}
			return null;
		}

		private static readonly HashSet<string> warned = new HashSet<string>();

		/// <summary>Each missing name is reported once per root name, not at every lookup.</summary>
		private static void WarnOnce(string message)
		{
			lock (warned)
			{
				if (!warned.Add(message))
				{
					return;
				}
			}
			Debug.LogWarning("FindByName: " + message);
		}

		/// <summary>Every descendant named name, inactive ones included, nearest levels first.</summary>
		public static List<GameObject> FindAllByName(this GameObject root, string name)
		{
			List<GameObject> found = new List<GameObject>();
			if (root == null)
			{
				return found;
			}

			Queue<Transform> open = new Queue<Transform>();
			open.Enqueue(root.transform);
			while (open.Count > 0)
			{
				Transform t = open.Dequeue();
				for (int i = 0; i < t.childCount; ++i)
				{
					Transform child = t.GetChild(i);
					if (child.name == name)
					{
						found.Add(child.gameObject);
					}
					open.Enqueue(child);
				}
			}
			return found;
		}

		/// <summary>The T on the descendant with this name; null if there is no such object or it has no T.</summary>
		public static T FindByNameGetComponent<T>(this GameObject root, string name, bool logIfMissing = true)
		{
			GameObject go = FindByName(root, name, logIfMissing);
			if (go == null)
			{
				return default(T);
			}
			return go.GetComponent<T>();
		}

		/// <summary>The first T on the named descendant or below it, inactive objects included.</summary>
		public static T FindByNameGetComponentInChildren<T>(this GameObject root, string name, bool logIfMissing = true)
		{
			GameObject go = FindByName(root, name, logIfMissing);
			if (go == null)
			{
				return default(T);
			}
			return go.GetComponentInChildren<T>(true);
		}

		/// <summary>
		/// The nearest object named name on the way up from go (go itself included), or null.
		/// </summary>
		public static GameObject FindByNameParent(this GameObject go, string name)
		{
			if (go == null)
			{
				return null;
			}
			for (Transform t = go.transform; t != null; t = t.parent)
			{
				if (t.name == name)
				{
					return t.gameObject;
				}
			}
			return null;
		}

		/// <summary>
		/// On the way up from go to its nearest ancestor named name, the object depth levels below
		/// that ancestor (depth 0 is the ancestor itself). For Slots/Row/Slot/Button, asking from
		/// Button for ("Slots", 2) gives Slot. Null when there is no such ancestor or go lies less
		/// than depth levels below it.
		/// </summary>
		public static GameObject FindParentAtDepth(this GameObject go, string name, int depth)
		{
			if (go == null)
			{
				return null;
			}

			List<Transform> path = new List<Transform>();
			for (Transform t = go.transform; t != null; t = t.parent)
			{
				path.Add(t);
				if (t.name == name)
				{
					int index = path.Count - 1 - depth;
					if (index < 0 || depth < 0)
					{
						return null;
					}
					return path[index].gameObject;
				}
			}
			return null;
		}

		/// <summary>
		/// A copy of source under parent, keeping the source's local position, rotation and scale,
		/// and named as the source (without Unity's "(Clone)" suffix).
		/// </summary>
		public static GameObject Instantiate(this GameObject source, Transform parent)
		{
			if (source == null)
			{
				Debug.LogError("[ERROR]GameObjectUtils.Instantiate: no source object");
				return null;
			}
			GameObject go = Object.Instantiate(source, parent, false);
			go.name = source.name;
			return go;
		}

		public static T GetOrAddComponent<T>(this GameObject go) where T : Component
		{
			T c = go.GetComponent<T>();
			if (c == null)
			{
				c = go.AddComponent<T>();
			}
			return c;
		}

		/// <summary>
		/// Destroys every child of t. They are detached first, so t is empty at once, and not only
		/// once the destruction happens at the end of the frame.
		/// </summary>
		public static void RemoveChildren(this Transform t)
		{
			if (t == null)
			{
				return;
			}
			for (int i = t.childCount - 1; i >= 0; --i)
			{
				Transform child = t.GetChild(i);
				child.SetParent(null, false);
				Object.Destroy(child.gameObject);
			}
		}

		/// <summary>Logs t and everything below it, one object per line, indented by depth; inactive objects are marked.</summary>
		public static void PrintHierarchy(this Transform t)
		{
			if (t == null)
			{
				Debug.Log("PrintHierarchy: null");
				return;
			}
			StringBuilder sb = new StringBuilder();
			AppendHierarchy(sb, t, 0);
			Debug.Log(sb.ToString());
		}

		private static void AppendHierarchy(StringBuilder sb, Transform t, int depth)
		{
			sb.Append(' ', depth * 2);
			sb.Append(t.name);
			if (!t.gameObject.activeSelf)
			{
				sb.Append(" (inactive)");
			}
			sb.Append('\n');
			for (int i = 0; i < t.childCount; ++i)
			{
				AppendHierarchy(sb, t.GetChild(i), depth + 1);
			}
		}

		/// <summary>
		/// The T whose UI rectangle contains the screen position and is drawn on top (the last one
		/// in hierarchy order), or null. Only active, enabled components whose CanvasGroups let
		/// raycasts through take part, as with the EventSystem's raycasts; a T without a
		/// RectTransform is never hit.
		/// </summary>
		public static T GetUIComponentAtPosition<T>(Vector3 position) where T : Component
		{
			Vector2 point = new Vector2(position.x, position.y);
			T best = null;
			List<int> bestOrder = null;
			foreach (T c in Object.FindObjectsOfType<T>())
			{
				RectTransform rt = c.transform as RectTransform;
				Behaviour b = c as Behaviour;
				if (rt == null || (b != null && !b.isActiveAndEnabled) || !c.gameObject.activeInHierarchy || !ReceivesRaycasts(rt))
				{
					continue;
				}
				Vector2 local;
				if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, point, null, out local) || !rt.rect.Contains(local))
				{
					continue;
				}
				List<int> order = DrawOrder(rt);
				if (best == null || CompareOrder(order, bestOrder) > 0)
				{
					best = c;
					bestOrder = order;
				}
			}
			return best;
		}

		/// <summary>False when an enabled CanvasGroup on the way up blocks raycasts (up to one that ignores its parents).</summary>
		private static bool ReceivesRaycasts(Transform t)
		{
			for (; t != null; t = t.parent)
			{
				bool stop = false;
				foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
				{
					if (group.enabled && !group.blocksRaycasts)
					{
						return false;
					}
					stop |= group.ignoreParentGroups;
				}
				if (stop)
				{
					break;
				}
			}
			return true;
		}

		/// <summary>Sibling indices from the root down to t: later in this order is drawn later, so on top.</summary>
		private static List<int> DrawOrder(Transform t)
		{
			List<int> order = new List<int>();
			for (; t != null; t = t.parent)
			{
				int index = 0;
				if (t.parent != null)
				{
					for (int i = 0; i < t.parent.childCount; ++i)
					{
						if (t.parent.GetChild(i) == t)
						{
							index = i;
							break;
						}
					}
				}
				order.Insert(0, index);
			}
			return order;
		}

		private static int CompareOrder(List<int> a, List<int> b)
		{
			for (int i = 0; i < a.Count && i < b.Count; ++i)
			{
				if (a[i] != b[i])
				{
					return a[i].CompareTo(b[i]);
				}
			}
			// A child is drawn after its parent.
			return a.Count.CompareTo(b.Count);
		}
	}
}
