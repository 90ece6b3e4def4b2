/*
 * Plays a cannon volley as a coroutine: each of `numberOfShots` shots plays one sound, spawns a
 * muzzle animation, waits a random hit delay, then spawns target smoke and an air burst scattered
 * around `targetPosition`. `StartFire` begins the sequence. Every spawned effect is parented to
 * this object and put on the "Animations" sorting layer. After the last shot a `MapFeedback`
 * component is added with `DestroyIfDonePlaying` set.
 */
using UnityEngine;
using System.Collections;
using zaldatro;

public class CannonFire : MonoBehaviour {
	public GameObject[] cannonFires;
	public GameObject targetHexSmoke;
	public GameObject fireSmoke;
	private GameObject animationToUse;
	/// <summary>
	/// Centre of the impact area; target smoke lands within ±50 and air bursts within ±100 of its x
	/// and y.
	/// </summary>
	public Vector3 targetPosition;
    public GameObject[] airBursts;

	public string SFX_Shot;
	public string SFX_Demoralized;
	public string SFX_Approach;
	public string SFX_Approach_Demoralized;

	public bool approachFire;
	public bool demoralized;

	/// <summary>
	/// Shots fired per volley; the reload wait happens only between shots, so a value of 1 gives a
	/// single shot with no reload.
	/// </summary>
	public int numberOfShots = 3;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void StartFire()
	{
		StartCoroutine(SecondFire());
	}

	IEnumerator SecondFire() 
	{
		AnimationTimings timings = AnimationTimings.Instance;
		UserSettings settings = UserSettings.Instance();

		// Approach fire skips the opening random delay and fires at once.
		if (!approachFire) yield return new WaitForSeconds(Random.Range(timings.FireFirstMin, timings.FireFirstMax));

        for (int ii = 1; ii <= this.numberOfShots; ii++)
        {
			// The sound is chosen from two flags: the demoralized pair or the normal pair, each
			// split by approach versus regular fire.
			if(settings.SoundEffectsEnabled)
			{
				if(this.demoralized)
				{
					if(this.approachFire)
					{
						FMOD_StudioSystem.instance.PlayOneShot(SFX_Approach_Demoralized, this.transform.position);
					}
					else
					{
						FMOD_StudioSystem.instance.PlayOneShot(SFX_Demoralized, this.transform.position);
					}
                }
                else
                {
					if (this.approachFire)
					{
						FMOD_StudioSystem.instance.PlayOneShot(SFX_Approach, this.transform.position);
					}
	                else
					{
						FMOD_StudioSystem.instance.PlayOneShot(SFX_Shot, this.transform.position);
	                }
                }
            }
			
			// Drawn once per shot, because it sets both the muzzle-to-impact wait and the amount
			// taken off the following reload wait.
			float hitAfterFireDelay = Random.Range(timings.HitAfterFireMin, timings.HitAfterFireMax);
            
			GameObject fire1 = CreateCannonShot();
			fire1.transform.localScale = new Vector3(0.75f, 0.75f, 0.75f);
			yield return new WaitForSeconds(hitAfterFireDelay);

			GameObject targetSmoke1 = CreateTargetHit();

            GameObject burst1 = CreateAirBurst();

			// The hit delay is subtracted so each shot starts one reload interval after the
			// previous one. For example, a reload of 2.0s and a hit delay of 0.5s give a 1.5s wait
			// here, so shots stay 2.0s apart.
			if (ii < this.numberOfShots)
			{
				yield return new WaitForSeconds(Random.Range(timings.FireReloadMin, timings.FireReloadMax) - hitAfterFireDelay);
			}

        }

        
		MapFeedback cleanup = this.gameObject.AddComponent<MapFeedback>();
		cleanup.DestroyIfDonePlaying = true;
	}

	public GameObject CreateCannonShot()
	{

        // The integer overload of Random.Range excludes its upper bound, so the index runs from 0
        // to Length-1; each shot may pick a different prefab.
        this.animationToUse = this.cannonFires[Random.Range(0, this.cannonFires.Length)];

		// Turns the muzzle animation to face the opposite way from this object's z rotation.
		Quaternion rotation = Quaternion.Euler(0, 0, this.transform.rotation.eulerAngles.z - 180);
		GameObject fire = (GameObject)Instantiate(this.animationToUse, this.transform.position, rotation);
		fire.transform.parent = this.transform;
		SpriteRenderer[] renderers = fire.GetComponentsInChildren<SpriteRenderer>();
		foreach(SpriteRenderer sprite in renderers)
		{
			sprite.sortingLayerName = "Animations";
		}

        return fire;
	}

	public GameObject CreateTargetHit()
	{
		// Scatters the impact, e.g. a target x of 200 gives an x between 150 and 250.
		float x = Random.Range(this.targetPosition.x - 50, this.targetPosition.x + 50);
		float y = Random.Range(this.targetPosition.y - 50, this.targetPosition.y + 50);

		GameObject targetSmoke = (GameObject)Instantiate(this.targetHexSmoke, new Vector2(x, y), this.transform.rotation);
        targetSmoke.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
		targetSmoke.transform.parent = this.transform;
		SpriteRenderer[] renderers = targetSmoke.GetComponentsInChildren<SpriteRenderer>();
		foreach(SpriteRenderer sprite in renderers)
		{
			sprite.sortingLayerName = "Animations";
		}
        return targetSmoke;
	}

    public GameObject CreateAirBurst()
    {

        GameObject burstTemplate = this.airBursts[Random.Range(0, this.airBursts.Length)];

	    // Air bursts scatter twice as widely as target smoke, ±100 on each axis.
	    float x = Random.Range(targetPosition.x - 100, targetPosition.x + 100);
	    float y = Random.Range(targetPosition.y - 100, targetPosition.y + 100);

        GameObject burst = (GameObject)Instantiate(burstTemplate, new Vector2(x, y), this.transform.rotation);
        burst.transform.parent = this.transform;
        burst.transform.localScale = new Vector3(0.33f, 0.33f, 0.33f);
		SpriteRenderer[] renderers = burst.GetComponentsInChildren<SpriteRenderer>();
		foreach(SpriteRenderer sprite in renderers)
		{
			sprite.sortingLayerName = "Animations";
		}
        return burst;
    }

}
