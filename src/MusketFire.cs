/*
 * Plays a musket volley as a coroutine: after an optional random opening delay it plays one sound
 * for the whole volley, then spawns `numberOfShots` muzzle animations with a random reload wait
 * between them. Each animation appears at a randomly chosen entry of `shotLocations` and is
 * parented to this object. After the last shot a `MapFeedback` component is added with
 * `DestroyIfDonePlaying` set.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using zaldatro;

public class MusketFire : MonoBehaviour {
	public GameObject[] musketFires;
	public GameObject fireSmoke;
	private GameObject animationToUse;
	public Vector3 targetPosition;
	public Transform[] shotLocations;

	public string SFX_Shot;
	public string SFX_Demoralized;
	public string SFX_Approach;
	public string SFX_Approach_Demoralized;

	public bool approachFire;
	public bool demoralized;

	/// <summary>
	/// Number of muzzle flashes per volley; the reload wait runs only between flashes.
	/// </summary>
	public int numberOfShots = 5;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void StartFire()
	{
		this.animationToUse = this.musketFires[Random.Range(0, this.musketFires.Length)];
		StartCoroutine(FireShots());
	}

	IEnumerator FireShots() 
	{
		AnimationTimings timings = AnimationTimings.Instance;
		UserSettings settings = UserSettings.Instance();

		if (!approachFire) yield return new WaitForSeconds(Random.Range(timings.FireFirstMin, timings.FireFirstMax));


		// Unlike the cannon, the sound plays once before all shots rather than once per shot.
		if (settings.SoundEffectsEnabled)
		{
			if (this.demoralized)
			{
				if (this.approachFire)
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

        for (int ii = 1; ii <= this.numberOfShots; ii++)
        {
            // to make sure we are always in front, maybe something better can be done
            this.transform.position = new Vector3(this.transform.position.x, this.transform.position.y, -10);            

            GameObject fire1 = CreateMusketShot();

			// No wait follows the last shot, so cleanup is added right after it spawns.
			if (ii < this.numberOfShots)
			{
				yield return new WaitForSeconds(Random.Range(timings.FireReloadMin, timings.FireReloadMax));
			}
        }

        
		MapFeedback cleanup = this.gameObject.AddComponent<MapFeedback>();
		cleanup.DestroyIfDonePlaying = true;
	}

    GameObject CreateMusketShot()
    {            
		Quaternion rotation = Quaternion.Euler(0, 0, this.transform.rotation.eulerAngles.z - 180);
        // A new prefab is drawn for every shot, so flashes in one volley can differ.
        this.animationToUse = this.musketFires[Random.Range(0, this.musketFires.Length)];

	    // The spawn point is one of `shotLocations` picked at random, so several flashes may come
	    // from the same point.
	    GameObject fire = (GameObject)Instantiate(this.animationToUse, this.shotLocations[Random.Range(0, this.shotLocations.Length)].transform.position, rotation);
		SpriteRenderer[] renderers = fire.GetComponentsInChildren<SpriteRenderer>();
		foreach(SpriteRenderer sprite in renderers)
		{
			sprite.sortingLayerName = "Animations";
		}
	    fire.transform.parent = this.transform;
        return fire;
    }
}
