/*
 * Moves the map camera rig each frame. Keyboard and middle-mouse drag feed a move vector, and a
 * timed ease-out glide can override it to center on a world position. Mouse drag is buffered and
 * decays so the camera coasts to a stop, and the minimap is told when the camera moves or comes to
 * rest. Scroll input sets a zoom step that narrows the field of view when zooming in, or raises
 * and tilts the child camera when zooming out. Static helpers reach the instance registered in
 * Start.
 */
using System;
using System.Linq;
using Thea2.Common;
using Thea2.General;
using PrinoVio;
using UnityEngine;


namespace Thea2.Client
{
public class CameraControler : MonoBehaviour
{
	// Because mono behavior I need to retool this to a Singleton after each scene load.
	private static CameraControler instance; 
	Vector2		mouseNavigationBuffer;
	
	public float dragScrollMultiplier = 0.2f;
	public float keysDragSpeed = 15f;
	public float mouseDragSpeed = 30f;
	
	Vector2 	oldMousePosition;
	Vector3			targetPosition,
	startToTargetPosition;
	
	public float toTargetTime = 0.5f,
	targetHeight = 5f,
	targetMaxHeight = 8, targetMinHeight = 5,
	maxAngle = 50, minAngle = 40;
	public Plane plane = new Plane(Vector3.up, Vector3.zero);
	
	bool attractToTargetPosition;
	float attractionTime;



	private Camera mainCamera;

	bool previousFrameResposition;

	/// <summary>
	/// Start this instance.
	/// Also check for getting the camera as a child of shake manager.
	/// </summary>
	void Start()
	{
		mainCamera = mainCamera = mainCamera = PrinoVio.GameObjectUtils.FindByNameGetComponent<Camera>(gameObject, "Main Camera", false);
		instance = this;
        fowObject = PrinoVio.GameObjectUtils.FindByName(gameObject, "FOW", false);
        GameObject o = PrinoVio.GameObjectUtils.FindByName(gameObject, "Water", false);
        MeshRenderer mr = o.GetComponent<MeshRenderer>();
        // DontSave is added to the shared water material's flags while this camera lives, and
        // OnDestroy resets the flags to None.
        mr.sharedMaterial.hideFlags |= HideFlags.DontSave;
    }

    private void OnDestroy()
    {
        GameObject o = PrinoVio.GameObjectUtils.FindByName(gameObject, "Water", false);
        MeshRenderer mr = o.GetComponent<MeshRenderer>();
        mr.sharedMaterial.hideFlags = HideFlags.None;
    }

    /// <summary>
    /// A singleton to reference this instance.
    /// </summary>
    public static CameraControler Get()
	{
		return instance;
	}
	
	void Update()
	{
		// Nothing moves until the client manager and HUD exist, or while the ScreenOpen busy flag
		// is set.
		if(ClientManager.Get()==null || HUD.Get()==null) return; 
		if(ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen)) return;

		Vector3 cameraMoveDirection = Vector3.zero;
		Vector3 delta;
		Vector3 currentCameraPosition = mainCamera.transform.localPosition;
		
		// Navigation with keys if keys presssed
		if(Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) 
		{
			// Key speed is scaled by frame time, so keysDragSpeed is in units per second.
			cameraMoveDirection += new Vector3(keysDragSpeed *Time.deltaTime, 0, 0);
		}
		if(Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) 
		{
			cameraMoveDirection += new Vector3(-keysDragSpeed * Time.deltaTime, 0, 0);
		}
		if(Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) 
		{
			cameraMoveDirection += new Vector3(0, 0, -keysDragSpeed * Time.deltaTime);
		}
		if(Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) 
		{
			cameraMoveDirection += new Vector3(0, 0, keysDragSpeed * Time.deltaTime);
		}
		
		// to move the camera using mouse grab
		if(Input.GetMouseButton(2))
		{
			// Navigate with mouse
			if (Screen.safeArea.Contains(oldMousePosition))
			{
				Vector2 movement = new Vector2(oldMousePosition.x - Input.mousePosition.x, oldMousePosition.y - Input.mousePosition.y);
				Vector2 moveIt = 0.01f * mouseDragSpeed * movement;
				// An axis is replaced only by a larger step. Example: a 10 pixel drag at speed 30
				// gives moveIt 3, which stores 3*0.2 = 0.6.
				if(Mathf.Abs(moveIt.x) > Mathf.Abs(mouseNavigationBuffer.x)){
					mouseNavigationBuffer.x = moveIt.x*dragScrollMultiplier;
				}
				if(Mathf.Abs(moveIt.y) > Mathf.Abs(mouseNavigationBuffer.y)){
					mouseNavigationBuffer.y = moveIt.y*dragScrollMultiplier;				
				}
			}
			else
			{
				mouseNavigationBuffer = Vector2.zero;
			}
			CursorsLibrary.SetMode(CursorsLibrary.Mode.MoveCamera);
		} 
		else 
		{
			CursorsLibrary.SetMode(CursorsLibrary.Mode.Default);
		}
		
		
		
		
		oldMousePosition = Input.mousePosition;
		
		if(mouseNavigationBuffer.x != 0 || mouseNavigationBuffer.y != 0)
		{
			// Below a length of 0.02 the rest is applied at once and the minimap told the camera
			// stopped. Otherwise 13% is applied per frame, so a 0.6 buffer moves 0.078 and leaves
			// 0.522, decaying geometrically.
			if(mouseNavigationBuffer.sqrMagnitude < 0.0004f)
			{
				cameraMoveDirection.x += mouseNavigationBuffer.x;
				cameraMoveDirection.z += mouseNavigationBuffer.y;
				
				mouseNavigationBuffer = Vector2.zero; // For the stopglitch
				MinimapManager.UpdateForCameraToRest();
			}
			else
			{
				Vector2 delta2D = 0.13f * mouseNavigationBuffer;
				cameraMoveDirection.x += delta2D.x;
				cameraMoveDirection.z += delta2D.y;
				mouseNavigationBuffer -= delta2D;
				MinimapManager.UpdateCameraPosition();
			}
		} else {
			CursorsLibrary.SetMode(CursorsLibrary.Mode.Default);
		}
		
		if(cameraMoveDirection != Vector3.zero)
		{
			HUD.Get().CloseRadialMenu();
		}
		
		
		
		// While gliding, the eased point replaces all key and drag input. The move is the gap
		// between the eased point and the current world point, so the rig corrects toward the
		// curve each frame. attractionTime is capped so the last frame reaches the end of the
		// ease.
		if(attractToTargetPosition)
		{
			attractionTime += Time.deltaTime;
			if(attractionTime > toTargetTime)
			{
				attractionTime = toTargetTime;
				attractToTargetPosition = false;
			}
			Vector3 shouldBe = MHTween.TweenVector3(startToTargetPosition, targetPosition, attractionTime / toTargetTime, MHTween.EaseOutExpo);
			delta = shouldBe - PrinoVio.World.GetClickWorldPosition();
			cameraMoveDirection = delta;
		}
		
		// Debug follow recenters on the selected group, or else any group of this player, when its
		// formation starts moving or lies more than sqrt(2) from the current target.
		if(HoneyDebug.Get() != null && HoneyDebug.Get().followingCamera)
		{
			ClientGroupData cgd;
			
			
			if(GroupSelectionManager.Get() != null && GroupSelectionManager.Get().GetSelectedGroup()!=null)
			{
				cgd = GroupSelectionManager.Get().GetSelectedGroup();
				
			}
			else
			{
				cgd = ClientGroupData.FindAnyPlayerGroup(RootNetworkManager.GetMyPlayerID());
			}
			
			if(cgd!=null)
			{
				Vector3 groupPos = cgd.Get().formation.storagePosition[0];
				if(cgd.Get().formation.formationMovementStarted ||
				   (targetPosition - groupPos).sqrMagnitude > 2f)
				{
					CenterAt3DPos(groupPos);
					
				}
			}
		}

        if(HoneyDebug.Get() != null && HoneyDebug.Get().fowActiveControl)
        {
            if (Input.GetKeyDown(KeyCode.F2))
            {
                if (fowObject.activeSelf)
                {
                    fowObject.SetActive(false);
                }
                else
                {
                    fowObject.SetActive(true);
                }
            }
        }
		transform.Translate(cameraMoveDirection);
		
		// previousFrameResposition lets the first still frame after movement send one rest update
		// to the minimap.
		if(cameraMoveDirection != Vector3.zero)
		{
			MinimapManager.UpdateCameraPosition();
			previousFrameResposition = true;
		}
		else
		{
			//this if statement fixes a small bug that occurs when camera moves on the game and before again moving camera minimap doesn't reflect actual camera position
			if(previousFrameResposition)
			{
				MinimapManager.UpdateForCameraToRest();
			}
			previousFrameResposition = false;
		}
		
		// Scroll accumulates into an integer step clamped to -15..5. Positive steps map to zoomIn
		// 0..1 and negative steps to zoomOut 0..1, so zoom 3 gives zoomIn 0.6 and zoom -6 gives
		// zoomOut 0.4.
		if (Input.mouseScrollDelta.y != 0)
		{
			zoom = Mathf.Clamp(Mathf.RoundToInt(zoom + Input.mouseScrollDelta.y), -15, 5);

			zoomIn = zoom > 0 ? zoom / 5f : 0f;
			zoomOut = zoom < 0 ? zoom / -15f : 0f;
		}

		float heightDiff = targetMaxHeight - targetMinHeight;
		float angleDiff = maxAngle - minAngle;
		// Field of view eases toward 60 down to 40 degrees by zoomIn, at most 1 degree per frame.
		float targetFieldOfView = 60f - zoomIn * 20;
		float fovDiff = targetFieldOfView - mainCamera.fieldOfView;
		if(Mathf.Abs(fovDiff) > 0.01f)
		{
			fovDiff = Mathf.Clamp(fovDiff, -1f, 1f);
			mainCamera.fieldOfView += fovDiff;
		}

		// Height eases toward a point in the min..max range set by zoomOut, at most 0.3 per frame.
		// With the defaults 5 and 8, zoomOut 0.4 targets 6.2.
		float targetCameraHeight = targetMinHeight + (targetMaxHeight - targetMinHeight) * zoomOut;
		float heightOffset = targetCameraHeight - currentCameraPosition.y;
        
		if(Mathf.Abs(heightOffset) > 0.01f)
		{
			heightOffset = Mathf.Clamp(heightOffset, -0.3f, 0.3f);
    		currentCameraPosition.y = Mathf.Clamp(currentCameraPosition.y + heightOffset, targetMinHeight, targetMaxHeight);

		}

		// Pitch follows height along a sine curve, so targetMaxHeight must exceed targetMinHeight.
		// With the defaults, height 6.5 normalizes to 0.5, sin 45° ≈ 0.707, giving a pitch of 40 +
		// 7.07 ≈ 47.1 degrees.
		var height = currentCameraPosition.y - targetMinHeight;
		var normalizeHeight = height / heightDiff;
		var endNum = Mathf.Sin(normalizeHeight * (Mathf.Deg2Rad * 90f));


		Quaternion rotation = Quaternion.Euler(new Vector3(endNum * angleDiff + minAngle, 0, 0));
		// The eased height is written back only together with the rotation.
		if(rotation != Quaternion.identity)
		{
			mainCamera.transform.rotation = rotation;
			mainCamera.transform.localPosition = currentCameraPosition;
		}

	}
	int zoom;
    private float zoomIn = 0;
    private float zoomOut = 0;
	
	public static bool AtRest()
	{
		// At rest means drag coasting has fully ended and the buffer is exactly zero.
		if(Get().mouseNavigationBuffer == Vector2.zero)
		{
			return true;
		}
		return false;
	}
	
	public static void CenterAt(ClientGroup g)
	{
		if(g == null)return;
		
		Get().CenterAt3DPos(g.Position.HexToWorld3D());
	}

	public static void CenterAt(Vector3i pos)
	{
		Get().CenterAt3DPos(pos.HexToWorld3D());
	}
	
	/// <summary>
	/// Restarts the glide from the current world point to pos; Update then runs it over
	/// toTargetTime seconds.
	/// </summary>
	private void CenterAt3DPos(Vector3 pos)
	{
		targetPosition = pos;
		startToTargetPosition = PrinoVio.World.GetClickWorldPosition();
		attractToTargetPosition = true;
		attractionTime = 0;
	}
	
	/// <summary>
	/// convert screen to camera coordinates
	/// </summary>
	/// <returns></returns>
	/// <param name="position">Position.</param>
	public static Ray GetCameraRay(Vector2 position)
	{
		// Maps pixels to 0..1 viewport coordinates, so (960,540) on a 1920x1080 screen becomes
		// (0.5,0.5).
		float mappedX = position.x/Screen.width;
		float mappedY = position.y/Screen.height;

		return Get().mainCamera.ViewportPointToRay(new Vector3(mappedX, mappedY));
	}
    private static MHTween.TweenMethod beb;
	private GameObject fowObject;
}
}
