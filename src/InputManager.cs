/*
 * Drags the camera rig with the left mouse button and keeps its view inside the rectangle set by
 * limit1 and limit2. It also offers WASD axis helpers. Update drops input when a press starts over
 * UI: isScrolling stays set until the button is released. It also drops input when disabled or
 * when the pointer is over UI. Otherwise it runs the drag, which ends every frame with the margin
 * check. The static instance is set by the first Awake.
 */
using UnityEngine;

public class InputManager : MonoBehaviour 
{
    /// <summary>
    /// Set by the first Awake only. A second InputManager logs an error and is not registered.
    /// </summary>
    private static InputManager _instance;
    public static InputManager Instance
    {
        get
        {
            return _instance;
        }
    }


    public Transform limit1;
    public Transform limit2;
    private CameraScript[] cameras;

    /// <summary>
    /// _isSwipe becomes true once the drag has moved over 1 world unit. _totalSwipeOffset adds up
    /// how far the pointer has moved since the press.
    /// </summary>
    private bool _isSwipe = false;
    private float _totalSwipeOffset = 0;
    private Vector3 _lastMousePos;
    private bool isScrolling;

    private Vector3 _panVelocity;
    private Vector3 upperCorner;
    private Vector3 lowerCorner;
    private Vector3 halfDiagonal;

    private bool _inputEnabled = true;

    private void Awake()
    {
        if (_instance != null)
        {
            Debug.LogError(name + ": error: already initialized");
        }
        else
        {
            _instance = this;
        }
    }

    private void Start()
    {
        cameras = FindObjectsOfType<CameraScript>();
    }


    private void Update()
    {
        // A press that starts on a UI element blocks dragging until the button is released, even
        // if the pointer later leaves the UI.
        if(Input.GetMouseButtonDown(0) && (UICamera.Raycast(Input.mousePosition))) 
        {
            isScrolling = true;
        }
        else if (Input.GetMouseButtonUp(0))
        {
            isScrolling = false;
        }

        if(isScrolling)
        {
            return;
        }

        if (!_inputEnabled)
        {
            return;
        }

        if (Input.GetMouseButton(0) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0))
        {
            if (UICamera.isOverUI)
            {
                return;
            }
        }

        UpdateSwipeEvent();

        if (_isSwipe && _totalSwipeOffset >= 20f)
        {
            return;
        }
    }

    /// <summary>
    /// The offset is last position minus current position, so the rig moves opposite to the pointer
    /// and the board appears to follow it. Small jitters under 1 world unit in total after a press
    /// don't move the rig.
    /// </summary>
    private void UpdateSwipeEvent()
    {
        if (Input.GetMouseButtonDown(0))
        {
            _isSwipe = false;
            _totalSwipeOffset = 0f;
            _lastMousePos = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, transform.position.z + Camera.main.nearClipPlane));
        }

        if (Input.GetMouseButton(0))
        {
            Vector3 deltaSwipe = _lastMousePos - Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, transform.position.z + Camera.main.nearClipPlane));
            _totalSwipeOffset += deltaSwipe.magnitude;

            if (_totalSwipeOffset > 1f) 
            {
                _isSwipe = true;
                Vector3 targetPos = transform.position + deltaSwipe;

                // SmoothDamp with a 0.01 s smoothing time reaches the target almost at once.
                // _panVelocity carries from frame to frame.
                transform.position = Vector3.SmoothDamp(transform.position, targetPos, ref _panVelocity, 0.01f);
            }

            // Re-sampled after the move, so the next frame's delta measures only new pointer
            // movement.
            _lastMousePos = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, transform.position.z + Camera.main.nearClipPlane));
        }

        // Runs every frame that reaches here, even without a drag, so moves made elsewhere are
        // clamped too.
        CheckMargins();
    }

    /// <summary>
    /// upperCorner is the world point at the top-left of the screen and lowerCorner the
    /// bottom-right. halfDiagonal runs from the top-left corner to the rig position. An edge that
    /// passes a limit is snapped back onto it. For example, upperCorner.x -12, limit1.x -10 and rig
    /// x -2 give halfDiagonal.x 10, so the rig moves to x 0. Any snap also sets
    /// ZALVINIAPan.StopPanning.
    /// </summary>
    public void CheckMargins()
    {
        // Forces the rig to z = -500 before the corners are computed.
        transform.position = new Vector3(transform.position.x, transform.position.y, -500);

        upperCorner = Camera.main.ScreenToWorldPoint(new Vector3(0, Screen.height, 0)); 
        lowerCorner = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, 0, 0));
        halfDiagonal = transform.position - upperCorner;
    
        if (upperCorner.x < limit1.position.x)
        {
            transform.position = new Vector3(limit1.position.x + halfDiagonal.x, transform.position.y, transform.position.z);
            ZALVINIAPan.StopPanning = true;
        }
        if(upperCorner.y > limit1.position.y)
        {
            transform.position = new Vector3(transform.position.x, limit1.position.y + halfDiagonal.y, transform.position.z);
            ZALVINIAPan.StopPanning = true;
        }

        if(lowerCorner.x > limit2.position.x)
        {
            // Uses the negative of the top-left offset for the bottom-right side, which assumes
            // the view is centred on the rig.
            transform.position = new Vector3(limit2.position.x - halfDiagonal.x, transform.position.y, transform.position.z);
            ZALVINIAPan.StopPanning = true;
        }
        if(lowerCorner.y < limit2.position.y)
        {
            transform.position = new Vector3(transform.position.x, limit2.position.y - halfDiagonal.y, transform.position.z);
            ZALVINIAPan.StopPanning = true;
        }
    }

    /// <summary>
    /// D gives 1 and A gives -1. Holding both or neither gives 0. GetVertical works the same way
    /// with W and S.
    /// </summary>
    public float GetHorizontal()
    {
        float direction = 0;

        if(Input.GetKey(KeyCode.D) && !Input.GetKey(KeyCode.A))
        {
            direction = 1;
        }
        else if(Input.GetKey(KeyCode.A) && !Input.GetKey(KeyCode.D))
        {
            direction = -1;
        }

        return direction;
    }

    public float GetVertical()
    {
        float direction = 0;
        
        if(Input.GetKey(KeyCode.W) && !Input.GetKey(KeyCode.S))
        {
            direction = 1;
        }
        else if(Input.GetKey(KeyCode.S) && !Input.GetKey(KeyCode.W))
        {
            direction = -1;
        }

        return direction;
    }
}
