/*
 * Holds tunable battle-animation durations in seconds as public fields, and hands out one shared
 * component by searching the scene and building a new one when none is found.
 */
using UnityEngine;

// =========================================================
// - MonoBehaviour
// =========================================================

/*
	Responsible for the timing of the battle animations.

	Values are in seconds.
    
*/

public class AnimationTimings : MonoBehaviour
{

	/// <summary>
	/// Has no initializer, so this range starts at zero unless it is set in the inspector.
	/// </summary>
	public float FireFirstMin;
	public float FireFirstMax = 0.1f;

	public float FireReloadMin = 0.3f;
	public float FireReloadMax = 0.45f;

	public float HitAfterFireMin = 0.1f;
	public float HitAfterFireMax = 0.25f;


	public float DamageAppear = 0.2f;
	public float DamageLinger = 10.0f;
	public float DamageDisappear = 10.0f;


	public float EngagementPan = 0.5f;


    public static AnimationTimings Instance
    {
		get
        {
			// The scene is searched on every access; the component built below is not kept in a
			// field, and later lookups reach it by searching again.
			AnimationTimings t = GameObject.FindObjectOfType<AnimationTimings>();
			if (t == null)
            {
				GameObject g = new GameObject("Animation Timings");
				t = g.AddComponent<AnimationTimings>();
			}
			return t;
		}
	}

	//-------------------------------------------------------
	//	Awake
	//-------------------------------------------------------
	void Awake()
	{
		
	}

	//-------------------------------------------------------
	//	Start
	//-------------------------------------------------------
	void Start()
	{
		
	}
	
	//-------------------------------------------------------
	//	Update
	//-------------------------------------------------------
	void Update()
	{
		
	}
}
