/*
 * Steers the object through the waypoints queued in goal. It turns its up axis toward the first
 * waypoint and moves along it at a speed that ramps up over time and slows near the final
 * waypoint. rotGoal is consumed in step with goal, so it needs an entry for each waypoint, and its
 * entry for the last waypoint sets the final z rotation through an iTween tween.
 */
using UnityEngine;
using System.Collections.Generic;

public class PipFlocking : MonoBehaviour
{

    public Vector3 lastGoal;
    public float speed = 1f;
    /// <summary>
    /// currentSpeed rises by deltaTime/mass each frame, so with the default of 5 it takes 5 seconds
    /// to go from 0 to full speed; mass also weakens the steering pull.
    /// </summary>
    public float mass = 5f;
    public float sense = 5f;

    public List<Vector3> goal = new List<Vector3>();
    public List<Quaternion> rotGoal = new List<Quaternion>();

    private float currentSpeed;
    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

        if (goal.Count == 0) return;

        Vector3 tempGoal = goal[0];
        float distanceToTempGoal = Vector3.Distance(tempGoal, transform.position);

        // Remove things once we're close?
        if ((distanceToTempGoal < 10f && goal.Count > 1) || (goal.Count == 1 && distanceToTempGoal < 1.25f))
        {
            lastGoal = tempGoal;
            goal.RemoveAt(0);

            if (goal.Count == 0)
            {
                // rotGoal has not been shortened yet, so rotGoal[0] is the entry paired with the
                // waypoint just reached.
                iTween.RotateTo(this.gameObject, iTween.Hash("z", rotGoal[0].eulerAngles.z, "easetype", "easeinoutQuad", "time", 1.0f));
            }
            rotGoal.RemoveAt(0);
            return;
        }

        currentSpeed = Mathf.Clamp01(currentSpeed + Time.deltaTime / mass);
        if (goal.Count == 1 && distanceToTempGoal < 200f)
        {
            // Example: 50 units from the final waypoint, currentSpeed is capped at 50/200 = 0.25.
            currentSpeed = Mathf.Min(distanceToTempGoal / 200f, currentSpeed);
        }

        Vector3 curSpd, desiredvel;
        curSpd = transform.up.normalized * currentSpeed * speed;

        desiredvel = Vector3.Normalize(tempGoal - transform.position);

        float curSense = sense;
        // When the heading points away from the waypoint, the steering pull becomes five times
        // stronger, so the object turns around faster.
        if (Vector3.Dot(curSpd, desiredvel) < 0f)
        {
            curSense *= 5f;
        }
        desiredvel *= speed * curSense / mass;

        Debug.DrawLine(transform.position, tempGoal, Color.red);
        Debug.DrawRay(transform.position, curSpd * 10.0f, Color.green);


        Vector3 result;
        result = curSpd + desiredvel;

        // Only the direction of the result is used below; the travel distance per second is
        // currentSpeed*speed.
        result = Vector3.ClampMagnitude(result, speed);

        Debug.DrawRay(transform.position, result, Color.white);
        transform.rotation = Quaternion.FromToRotation(Vector3.up, result.normalized);
        // Only the z angle is kept, so the object turns only within the XY plane.
        transform.rotation = Quaternion.Euler(0, 0, transform.rotation.eulerAngles.z);
        Vector3 destination = transform.position + transform.up * currentSpeed * speed * Time.deltaTime;
        destination.z = .5f;
        transform.position = destination;
    }
}
