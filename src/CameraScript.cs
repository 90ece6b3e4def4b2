using UnityEngine;
using System.Collections;

/// <summary>
/// Handles scrolling and zooming using the mouse.
/// </summary>
public class CameraScript : MonoBehaviour
{
    // public variables that define the limits of the camera
    public Transform limit1;
    public Transform limit2;

    // variables that hold the the mouse position in world coordinates
    private Vector3 upperCorner;
    private Vector3 lowerCorner;
    
    // half of the distance from the top left to the bottom right corner in world space
    private Vector3 halfDiagonal;

    [SerializeField]
    private float _minZoom;
    [SerializeField]
    public float MaxZoom;
    [SerializeField]
    private float _zoomSpeed;
    [SerializeField]
    private float _speed;
    [SerializeField]
    private float _cameraMoveLowerLimit;
    [SerializeField]
    private float _cameraMoveUpperLimit;
    private bool _scrollEnabled;
    private Transform cameraRig;

    // Camera Corners
    public static Vector3 Corner1;
    public static Vector3 Corner2;


    /// <summary>
    /// Checks to see if the camera is outside the two restraining objects
    /// </summary>
    public void CheckMargins()
    {
        // sets the camera at a fixed distance from the worldspace
        transform.position = new Vector3(transform.position.x, transform.position.y, -500);

        // upperCorner is set to the upper left corner of the camera fustrum in world coordinates
        upperCorner = camera.ScreenToWorldPoint(new Vector3(0, Screen.height, 0));
        // lowerCorner is set to the bottom right corner of the camera fustrum in world coordinates
        lowerCorner = camera.ScreenToWorldPoint(new Vector3(Screen.width, 0, 0));

        // determines the distance between these two points in world space
        halfDiagonal = transform.position - upperCorner;

        // if the upperleft corner is left of limit1 and above it.
        if (upperCorner.x < limit1.position.x)
        {
            transform.position = new Vector3(limit1.position.x + halfDiagonal.x, transform.position.y, transform.position.z);
        }

        // if the top left corner is bellow
        if (upperCorner.y > limit1.position.y)
        {
            transform.position = new Vector3(transform.position.x, limit1.position.y + halfDiagonal.y, transform.position.z);
        }

        // if the bottom left corner is past
        if (lowerCorner.x > limit2.position.x)
        {
            transform.position = new Vector3(limit2.position.x - halfDiagonal.x, transform.position.y, transform.position.z);
        }

        // if the top left corner is above
        if (lowerCorner.y < limit2.position.y)
        {
            transform.position = new Vector3(transform.position.x, limit2.position.y - halfDiagonal.y, transform.position.z);
        }
    }

    /// <summary>
    /// Uses the two margin objects to determine the max zoom in.
    /// </summary>
    public void CheckZoom()
    {
        // upperCorner is set to the upper left corner of the camera fustrum in world coordinates
        upperCorner = camera.ScreenToWorldPoint(new Vector3(0, Screen.height, 0));

        // lowerCorner is set to the bottom right corner of the camera fustrum in world coordinates
        lowerCorner = camera.ScreenToWorldPoint(new Vector3(Screen.width, 0, 0));

        // if the width is  greater than world space divide by 2
        if (limit1.position.x > upperCorner.x)
        {
            if (lowerCorner.x > limit2.position.x)
            {
                camera.orthographicSize = (limit2.position.x - limit1.position.x) / 2 / camera.aspect;
            }
        }

        // if the difference of heights is greater than the height of world space
        if (upperCorner.y > limit1.position.y)
        {

            if (limit2.position.y > lowerCorner.y)
            {
                // The same rule applies vertically, where the size is half the height span.
                camera.orthographicSize = (limit1.position.y - limit2.position.y) / 2;
            }
        }


    }

    /// <summary>
    /// Zooms in based on the camera size. 
    /// </summary>
    public void ZoomIn()
    {

        // Reads Camera.main's size but writes this camera's, so this must be the main camera.
        camera.orthographicSize = Mathf.Max(UnityEngine.Camera.main.orthographicSize - _zoomSpeed, _minZoom);

        CheckZoom();
    }

    /// <summary>
    /// Zooms the camera out based on camera size.
    /// </summary>
    public void ZoomOut()
    {
        // Zooming out stops at 90% of MaxZoom, so a MaxZoom of 1000 allows 900. CheckZoom is not
        // applied.
        camera.orthographicSize =
        Mathf.Min(UnityEngine.Camera.main.orthographicSize + _zoomSpeed, MaxZoom * 0.9f);

    }

    void Start() {
        // assign parent container
        cameraRig = transform.parent;

        // set camera size per scenario
        if (UnityMain.mapper.game.State.Scenario.Name == "gettysburg" || UnityMain.mapper.game.State.Scenario.Name == "gettysburgFirstDay") {
            camera.orthographicSize = 750;
        } else if (UnityMain.mapper.game.State.Scenario.Name == "PickettsCharge" ) {
            camera.orthographicSize = 530;
        } else if (UnityMain.mapper.game.State.Scenario.Name == "BestThreeHoursUSA" ) {
            camera.orthographicSize = 600;
        }
    }

    /// <summary>
    /// Update is called once per frame.
    /// </summary>
    void Update()
    {
        // position of camera corners
        Corner1 = camera.ScreenToWorldPoint(new Vector3(0,0 , 0));
        // The corners are published every frame, even while the mouse is over UI.
        Corner2 = camera.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, 0));

        // With the pointer over NGUI, edge scrolling, wheel zoom and keys are all ignored.
        if ( UICamera.Raycast(Input.mousePosition) ) {// mouse overing UI, so don't also handle camera movement
        } else {
            Vector3 mousePos = Input.mousePosition;

            if ( mousePos.x >= 0 && mousePos.x <= Screen.width && mousePos.y >= 0 && mousePos.y <= Screen.height ) {
                // moves the camera

                Vector3 moveX = new Vector3 (_speed * GetMovement (mousePos.x, Screen.width), 0f, 0f) * Time.deltaTime;
                Vector3 moveY = new Vector3 (0f, _speed * GetMovement (mousePos.y, Screen.height), 0f) * Time.deltaTime;

                // disables two finger scrolling when using one finger swiping to drag the map
                // or when using autoscrolling
                if (Input.GetMouseButton(0) && ( moveX != Vector3.zero || moveY != Vector3.zero )) {
                    _scrollEnabled = false;
                 } else if ( !_scrollEnabled && moveX == Vector3.zero && moveY == Vector3.zero ) {
                     _scrollEnabled = true;
                  }

                if ( _scrollEnabled ) {
                    // Pans the parent rig, so the camera's own position stays free for the
                    // clamping and the shake.
                    cameraRig.position += moveX;
                    cameraRig.position += moveY;
                }
            }

            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (scroll < 0) {
                ZoomOut();
            } else if (scroll > 0) {
                ZoomIn();
            }

            // WASD movement/scrolling
            var horizontal = Input.GetAxis("Horizontal");
            var vertical = Input.GetAxis("Vertical");

            Vector3 moveWASD = new Vector3(_speed * horizontal, _speed * vertical, 0f) * Time.deltaTime;
           
            // for WASD and arrow key panning
            if ( _scrollEnabled ) {
                cameraRig.position += moveWASD;
            }
        }
    }

    /// <summary>
    /// Calculate the % of the movement.
    /// </summary>
    private float GetMovement(float x, float size)
    {
        if (x <= size * _cameraMoveLowerLimit)
        {
            return -1f + (x / (size * _cameraMoveLowerLimit));

        }
        else if (x >= size * _cameraMoveUpperLimit)
        {
            return (1f - (size - x) / (size * (1f - _cameraMoveUpperLimit)));
        }
        return 0;
    }

    /// <summary>
    /// Uses iTween to shake this object by up to 0.05 on x and y for 0.5 seconds.
    /// </summary>
    public void CameraShake() {
        Hashtable shakeParams = new Hashtable();
        shakeParams.Add("x", 0.05f);
        shakeParams.Add("y", 0.05f);
        shakeParams.Add("time", 0.5f);

        iTween.ShakePosition(this.gameObject, shakeParams);
    }
}
