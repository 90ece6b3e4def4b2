/*
 * Moves the camera rig to a fixed start position chosen by scenario name; other scenarios keep the
 * position set in the scene.
 */
using UnityEngine;
using veltatia;

public class CameraRig : MonoBehaviour {

    void Start() {
        if ( UnityMain.mapper.game.State.Scenario.Name == "gettysburg" || UnityMain.mapper.game.State.Scenario.Name == "gettysburgFirstDay") {
            transform.position = new Vector3(-1100f, -800f, 0f);
        }   
            else if ( UnityMain.mapper.game.State.Scenario.Name == "PickettsCharge" ) {
                transform.position = new Vector3(-850f, 850f, 0f);
        }
    }
}
