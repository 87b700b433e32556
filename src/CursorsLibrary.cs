using UnityEngine;

/// <summary>
/// Cursor library stored on scene: one cursor image per Mode, switched with SetMode.
/// </summary>
public class CursorsLibrary : MonoBehaviour
{
	public enum Mode
	{
		Default,
		MoveCamera,
		RecycleCursor,
	}

	/// <summary>
	/// Set in Awake, so modes chosen before that are applied once the library exists; the last
	/// library to wake wins.
	/// </summary>
	static CursorsLibrary instance = null;
	static Mode mode = Mode.Default;

	/// <summary>
	/// A null image shows the system cursor for that mode.
	/// </summary>
	public Texture2D defaultCursor;
	public Texture2D moveCameraCursor;
	public Texture2D recycleCursor;
	/// <summary>
	/// Click point inside the images, in pixels from their top left corner.
	/// </summary>
	public Vector2 hotspot = Vector2.zero;

	void Awake()
	{
		instance = this;
		Apply();
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public static void SetMode(Mode m)
	{
		mode = m;
		if (instance != null)
		{
			instance.Apply();
		}
	}

	void Apply()
	{
		Texture2D texture;
		switch (mode)
		{
			case Mode.MoveCamera:
				texture = moveCameraCursor;
				break;
			case Mode.RecycleCursor:
				texture = recycleCursor;
				break;
			default:
				texture = defaultCursor;
				break;
		}
		Cursor.SetCursor(texture, hotspot, CursorMode.Auto);
	}
}
