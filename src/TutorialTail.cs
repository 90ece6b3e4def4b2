/*
 * Draws a single-triangle tail from a tutorial dialog toward a target point. Awake gives the
 * MeshFilter a placeholder triangle. Each LateUpdate while tailDialog is set, it reads the
 * dialog's corners and maps them into main-camera world space. It then picks the two corners
 * facing the target and moves the mesh vertices there, with the target as the third vertex.
 */
using UnityEngine;

public class TutorialTail : MonoBehaviour {

    [SerializeField]
    public Vector3 _upperLeft;
    [SerializeField]
    public Vector3 _upperRight;
    [SerializeField]
    public Vector3 _lowerLeft;
    [SerializeField]
    public Vector3 _lowerRight;
    [SerializeField]
    public Vector3 _target;

    private Mesh _tailMesh;

    private int testVariable;

    public Dialog tailDialog;

    public bool checkUI;

    private Camera uiCamera;

    void Awake() {
        //setting the mesh
        _tailMesh = new Mesh ();
        Vector3[] vertices = new Vector3[3];

            vertices [0] =new Vector3 (-100, 0, -200);
            vertices [1] = new Vector3 (100, 0, -200);
            vertices [2] = new Vector3 (200, 500, -200);
       
        _tailMesh.vertices = vertices;
        _tailMesh.uv = new Vector2[3];
        _tailMesh.uv [0] = new Vector2 (0, 0);
        _tailMesh.uv [1] = new Vector2 (0, 0);
        _tailMesh.uv [2] = new Vector2 (0, 0);
        _tailMesh.triangles = new int[] { 0, 1, 2 };
        _tailMesh.RecalculateNormals ();

        GetComponent<MeshFilter> ().mesh = _tailMesh;


        //placing mesh
        transform.position = Vector3.zero + Vector3.zero;
        transform.localScale = new Vector3 (1f, 1f, 1f);
        testVariable = 0;

    }


    void Start () {
        uiCamera = GameObject.FindGameObjectWithTag("UICamera").GetComponent<Camera>();

    }

    void LateUpdate () {

        testVariable++;

        if (tailDialog == null){
            return;
        }
        //Saving the main camera
        Camera cam = Camera.main;

    


        //Vertices of the bounds for the dialog box to be used as
        //Possible vertices for the triangle
        Vector3[] boundsVertices = new Vector3 [4];

        //If no main camera
        if (Camera.main==null){
                    return;
        }

        // The dialog must have children named UpperLeft and LowerRight; the other two corners are
        // derived from them.
        var upperLeftTransform = tailDialog.transform.FindChild("UpperLeft");
        var lowerRightTransform = tailDialog.transform.FindChild("LowerRight");

        _upperLeft=upperLeftTransform.position;
        _lowerRight=lowerRightTransform.position;
        _upperRight=new Vector3(_lowerRight.x,_upperLeft.y);
        _lowerLeft=new Vector3(_upperLeft.x,_lowerRight.y);

        // The corners go from UI-camera world space to screen space, then into main-camera world
        // space, so the tail is drawn in the same space as a map target. Bounds indices 0 to 3 are
        // upper left, upper right, lower left and lower right.
        _upperLeft=uiCamera.WorldToScreenPoint(_upperLeft);
        _upperRight=uiCamera.WorldToScreenPoint(_upperRight);
        _lowerLeft=uiCamera.WorldToScreenPoint(_lowerLeft);
        _lowerRight=uiCamera.WorldToScreenPoint(_lowerRight);

        boundsVertices[0] = cam.ScreenToWorldPoint (_upperLeft);
        boundsVertices[1] = cam.ScreenToWorldPoint (_upperRight);
        boundsVertices[2] = cam.ScreenToWorldPoint (_lowerLeft);
        boundsVertices[3] = cam.ScreenToWorldPoint (_lowerRight);

        Vector3[] vertices = new Vector3[3];

        if (checkUI){
            vertices [2] = cam.ScreenToWorldPoint (_target);
        } else{
            vertices[2]=_target;
        }

        // If the target lies within the dialog's horizontal span, the tail uses the top edge when
        // the target is above and the bottom edge otherwise. To the left, it uses the left edge
        // when the target is between top and bottom, and a diagonal when it is above or below. To
        // the right, it mirrors this, so a target level with the dialog on its right gets corners
        // 1 and 3.
        if (vertices[2].x >= boundsVertices[0].x && vertices[2].x <= boundsVertices[1].x) {

            if (vertices[2].y > boundsVertices[0].y) {
                vertices [0] = boundsVertices[0];
                vertices [1] = boundsVertices[1];


            } else {
                vertices [0] = boundsVertices[3];
                vertices [1] = boundsVertices[2];

            }
        } else if (vertices[2].x < boundsVertices[0].x) {

            if (vertices[2].y > boundsVertices[0].y) {
                vertices [0] = boundsVertices[1];
                vertices [1] = boundsVertices[2];
            } else if (vertices[2].y > boundsVertices[2].y) {
                vertices [0] = boundsVertices[0];
                vertices [1] = boundsVertices[2];
            } else {
                vertices [0] = boundsVertices[0];
                vertices [1] = boundsVertices[3];
            }

        } else if (vertices[2].y > boundsVertices[0].y) {
            vertices [0] = boundsVertices[0];
            vertices [1] = boundsVertices[3];
        } else if (vertices[2].y > boundsVertices[2].y) {
            vertices [0] = boundsVertices[1];
            vertices [1] = boundsVertices[3];
        } else {
            vertices [0] = boundsVertices[1];
            vertices [1] = boundsVertices[2];
        }
        // All three vertices share a depth of -200, the same depth as the Awake placeholder.
        vertices [0].z = vertices [1].z = vertices [2].z = -200F;
        _tailMesh.vertices = vertices;
        // A fixed 3000-unit box in front of the camera serves as the bounds, so the renderer does
        // not cull the tail as its vertices move.
        _tailMesh.bounds = new Bounds (cam.transform.position + Vector3.forward * ((cam.nearClipPlane + cam.farClipPlane) / 4f), Vector3.one * 3000.0f);


    }

}
