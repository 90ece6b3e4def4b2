/*
 * Handles board input through FingerGestures. A tap is hit-tested and sent to the board controller
 * as a hex index. A pinch changes the orthographic size of every camera under the rig. Pan
 * requests move the view only when the target is off screen. Other code can queue a pan through
 * two static setters, and Update carries out the queued pan on a later frame. Only the first
 * instance to wake is kept in the static instance field.
 */
using UnityEngine;
using veltatia;

public class InputHandler : MonoBehaviour
{
    public float zoomFactor;
    public float minZoom;
    public float maxZoom;
    public float panFactor;
    public Vector2 minPan;
    public Vector2 maxPan;
    public GameObject cameraRig;

    private Camera[] cameras;
    private BoardSceneController controller;
    private ZALVINIAPan pan;

    /// <summary>
    /// A unit queued for panning by PanToLocationU. Update clears it once it has been used.
    /// </summary>
    static Unit unitFromOtherThread;
	/// <summary>
	/// The x value -10001 means no focus point is queued, because Update only acts when x is above
	/// -10000.
	/// </summary>
	private Vector3 focusFromOtherThread = Vector3.zero;
	private object queryLocker = new object();

	static InputHandler instance=null;

    void  Awake()
    {
        controller = LinkGameObject.LinkGameObjectInScene<BoardSceneController>(true);

		// The first InputHandler to wake keeps the static slot. Later ones never receive
		// PanToLocationS calls.
		if(instance == null)
			instance = this;

		focusFromOtherThread = new Vector3(-10001, 0, 0);

        pan = GetComponent<ZALVINIAPan>();
    }

	void OnDestroy() {
		instance = null;
	}
    
    void  Start()
    {
        cameras = cameraRig.GetComponentsInChildren<Camera>();
        // Installs a filter that every touch passes through before FingerGestures raises a
        // gesture.
        FingerGestures.GlobalTouchFilter = ShouldProcessInput;
    }

    /// <summary>
    /// Accepts only finger indices 0 and 1. It rejects touches whose ray from the UI camera hits
    /// the Ngui layer, so taps on UI widgets never reach the board. With no UI camera, every touch
    /// from those two fingers passes.
    /// </summary>
    bool  ShouldProcessInput(int fingerIndex, Vector2 position)
    {
        if (fingerIndex > 1)
            return false;

        if (UICamera.mainCamera == null)
        {
            return true;
        }

        int layerMask = 1 << LayerMask.NameToLayer("Ngui");
        Ray ray = UICamera.mainCamera.ScreenPointToRay(new Vector3(position.x, position.y, 0f));
        RaycastHit hit;

        if (Physics.Raycast(ray.origin, ray.direction, out hit, Mathf.Infinity, layerMask))
        {
            return false;
        }

        return true;
    }
    
    void  OnDoubleTap(TapGesture gesture)
    {
    }

    void  OnTap(TapGesture gesture)
    {
        // A raycast with a zero direction tests only the tapped world point against 2D colliders.
        RaycastHit2D hit = Physics2D.Raycast(Camera.main.ScreenToWorldPoint(gesture.Position), Vector2.zero);

        if (null != hit.collider)
        {
            // A negative index means the point maps to no hex, and such taps are ignored.
            int hexIndex = UnityMain.mapper.HexIndexFromPoint(hit.point);

            if (controller != null && hexIndex >= 0)
            {
                controller.HexSelected(hexIndex);
            }
        }
    }

    void  OnPinch(PinchGesture gesture)
    {
        // Spreading the fingers gives a positive delta and a smaller size, which zooms in. For
        // example, size 10, a 2 cm spread and zoomFactor 0.5 give 9, which is then clamped to
        // minZoom..maxZoom.
        float newSize = Camera.main.orthographicSize;
        newSize += -gesture.Delta.Centimeters() * zoomFactor;
        newSize = Mathf.Clamp(newSize, minZoom, maxZoom);

        foreach (Camera cam in cameras)
        {
            cam.orthographicSize = newSize;
        }
    }

    public void PanToUnit(UnitInfo u)
    {
        if (u == null)
        {
            return;
        }

        if (IsInScreen(u.transform.position))
        {
            return;
        }

        PanToLocation(u.transform.position);
    }

    /// <summary>
    /// True only when pos lies strictly inside the rectangle from CameraScript.Corner1 to Corner2.
    /// A point exactly on an edge counts as off screen.
    /// </summary>
    bool  IsInScreen(Vector3 pos)
    {
        if (pos.x > CameraScript.Corner1.x && pos.x < CameraScript.Corner2.x && pos.y > CameraScript.Corner1.y && pos.y < CameraScript.Corner2.y)
        {
            return true;
        }

        return false;
    }

    public void PanToLocation(Vector3 loc)
    {
        if (IsInScreen(loc))
        {
            return;
        }

        pan.FlyTo(loc);
    }

    /// <summary>
    /// Only queues the unit; Update does the panning. A null unit is ignored and leaves any earlier
    /// request in place.
    /// </summary>
    public static void PanToLocationU(Unit u)
    {
        if (u != null)
        {
            unitFromOtherThread = u;
        }

    }

	/// <summary>
	/// Queues a focus point for Update. If no instance exists, the request is dropped.
	/// </summary>
	public static void PanToLocationS(Vector3 loc) {
		if(instance != null) {
			instance.focusFromOtherThread = loc;
            Debug.Log("focvs");
        }
	}

    /// <summary>
    /// Compares the new size against the first camera only, and skips the update when the clamped
    /// value hasn't changed.
    /// </summary>
    public void ZoomToScale(float scale)
    {
        if (cameras.Length == 0)
        {
            return;
        }

        float oldSize = cameras[0].orthographicSize;
        float newSize = Mathf.Clamp(scale, minZoom, maxZoom);

        if (oldSize == newSize)
        {
            return;
        }
        foreach (Camera cam in cameras)
        {
            cam.orthographicSize = newSize;
        }
    }

    void Update()
	{
		// A queued point is handled before a queued unit. If both are set, the unit is panned to
		// on a later frame.
		if(focusFromOtherThread.x > -10000) {
			    Debug.Log("pocvs");
				PanToLocation( focusFromOtherThread);
				focusFromOtherThread = new Vector3 (-10001, 0, 0);
		}
		else if (unitFromOtherThread != null) {
			// Finds the unit's scene object by ID, so the pan uses its current on-screen position.
			PanToLocation (UnitInfo.GetUnitWithID (unitFromOtherThread.ID).transform.position);
			Debug.Log ("Panning to: " + unitFromOtherThread);
			unitFromOtherThread = null;
		}
	}
}
