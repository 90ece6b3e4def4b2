/*
 * Keeps one persistent audio object that plays menu music, ambient weather, and UI and combat
 * sound effects through FMOD Studio. The first instance claims the static reference and survives
 * scene loads, while later copies destroy themselves. CheckMusic returns to menu mode: it starts
 * or stops the theme by the music setting and silences the weather. SwitchToGameMode stops the
 * theme and starts the weather if ambient sound is enabled. One-shot effects play only when the
 * SoundEffectsEnabled preference is above zero, and damage sounds are delayed by a coroutine.
 */
using UnityEngine;
using System.Collections;

public class ZALVINIAAudio : MonoBehaviour {

	static ZALVINIAAudio gInstance;
	UserSettings settings;

	public FMOD_StudioEventEmitter bgm;
	public FMOD_StudioEventEmitter weather;

	/// <summary>
	/// This starts as true, so PlayWeather does nothing until SwitchToGameMode clears it, and
	/// CheckMusic sets it back.
	/// </summary>
	bool inMenu = true;

	public static ZALVINIAAudio instance {
		get {
			return gInstance;
		}
	}

	// Use this for initialization
	void Start () {
	
	}

	public void CheckMusic() {
		if(settings.MusicEnabled) {
			PlayTheme();
		} else {
			StopTheme();
		}

		inMenu = true;
		StopWeather();
	}

	void Awake () {
		// A copy arriving with a new scene removes its whole GameObject and leaves the existing
		// instance in place.
		if (gInstance != null && gInstance != this) {
			Destroy (this.gameObject);
			return;
		} else {
			gInstance = this;
		}
		
		DontDestroyOnLoad (this.gameObject);
		// settings is assigned only here, so CheckMusic and PlayWeather rely on Awake having run
		// on the surviving instance.
		settings = UserSettings.Instance();
	}

	public void PlayUI_Forward() {
		// Each effect reads the preference on every call with a default of 0, so effects stay
		// silent until it is set to a positive value.
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot("event:/UI/UI_Selected", Vector3.zero, 0.1f);
		}
	}

	public void PlayUI_Back() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot("event:/UI/UI_Cancel", Vector3.zero, 0.1f);
		}
	}

	public void PlayUI_OpenMenu() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot ("event:/UI/UI_SwooshFwip", Vector3.zero, 0.3f);
		}
	}
	
	public void PlayTheme() {
		// The path is reset to the menu theme on every call, replacing any track assigned before.
		bgm.path = "event:/Music/6-BackgroundMusic/6-2_Confederate_BackgroundMusic";
		bgm.StartEvent();
		bgm.Play();
	}

	public void StopTheme() {
		bgm.Stop();
	}


	public void SwitchToGameMode() {
		StopTheme();
		inMenu = false;
		PlayWeather();
	}

	public void PlayWeather() {
		// Weather needs both the ambient setting and game mode, so a call made from a menu has no
		// effect.
		if (!settings.AmbientEnabled) {
			return;
		}

		if (inMenu) {
			return;
		}

		weather.StartEvent();
		weather.Play();
	}

	public void StopWeather() {
		weather.Stop();
	}

	void OnGUI1() {
		if (GUI.Button (new Rect (10, 10, 100, 30), "Sound Effect")) {
			PlayUI_Forward();
		}
		if (GUI.Button (new Rect (10, 50, 100, 30), "Random BGM")) {

			float rand = UnityEngine.Random.Range(0,6);
			bgm.Stop();
			if(rand == 0) {
				bgm.path = "event:/Music/6-BackgroundMusic/6-2_Confederate_BackgroundMusic";
			}
			else if(rand == 1) {
				bgm.path = "event:/Music/6-BackgroundMusic/6-1_Union_BackgroundMusic";	
			}
			else if(rand == 2) {
				bgm.path = "event:/Music/3-CombatPreview/3-1_CombatPreview";	
			}
			else if(rand == 3) {
				bgm.path = "event:/Music/2-1-Victory/2-1-1-Victory_Union";	
			}
			else if(rand == 4) {
				bgm.path = "event:/Music/2-1-Victory/2-1-2_Victory_Confederate";	
			}
			else if(rand == 5) {
				bgm.path = "event:/Music/2-2-Defeat/2-2-2-Defeat_Confederate";	
			}
			else if(rand == 6) {
				bgm.path = "event:/Music/2-2-Defeat/2-2-1-Defeat_Union";	
			}
			Debug.Log("Now Playing: " + bgm.path);
			bgm.StartEvent();
			bgm.Play();
		}
	}


	public void Play_TurnPasses() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot ("event:/Music/5-TimePassage/5-1_TurnPasses", Vector3.zero, 0.3f);
		}
	}

	public void Play_CombatChit() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot ("event:/UI/UI_CombatChit", Vector3.zero, 0.5f);
		}		
	}

	public void Play_MovementChit() {
		
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot ("event:/UI/UI_MovementChit", Vector3.zero, 0.3f);
		}
	}

	public void Play_ObjectiveCaptured() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot ("event:/UI/UI_ObjectiveCaptured_Confederates", Vector3.zero, 0.5f);
		}
	}

	public void Play_SelectUnit() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
				FMOD_StudioSystem.instance.PlayOneShot ("event:/UI/UI_SelectUnit", Vector3.zero, 0.5f);
		}
	}

	public void Play_UnitScattered() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			FMOD_StudioSystem.instance.PlayOneShot ("event:/UnitScattered/UnitScattered_Infantry", Vector3.zero, 0.6f);
		}
	}

	public void Play_DamageTakenInfantry() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			// Picks an infantry hit sound at random and plays it 0.4 s later at volume 0.1.
			int rand = UnityEngine.Random.Range (0, 3);
			if (rand == 0) {
				StartCoroutine (PlayDelayed (.4f, "event:/WeaponHit/WeaponHit_InfantryAtWill_Loud", .1f));
			} else if (rand == 1) {
				StartCoroutine (PlayDelayed (.4f, "event:/WeaponHit/WeaponHit_InfantryAtWill_Soft", .1f));
			} else if (rand == 2) {
				StartCoroutine (PlayDelayed (.4f, "event:/WeaponHit/WeaponHit_InfantryVolley_Loud", .1f));
			} else if (rand == 3) {
				StartCoroutine (PlayDelayed (.4f, "event:/WeaponHit/WeaponHit_InfantryVolley_Soft", .1f));
			}
		}
	}

	public void Play_DamageTakenArtillery() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			// Artillery and cavalry hits use the same 0.4 s delay at a louder volume of 0.3.
			StartCoroutine (PlayDelayed (.4f, "event:/WeaponHit/WeaponHit_ArtilleryShot", .3f));
		}
	}

	public void Play_DamageTakenCavalry() {
		if (UserPrefs.GetInt ("SoundEffectsEnabled", 0) > 0) {
			StartCoroutine (PlayDelayed (.4f, "event:/WeaponHit/WeaponHit_CavalryAtWill", .3f));
		}
	}

	// Wait for a moment and play the sound effect
	IEnumerator PlayDelayed(float delay, string sound, float volume = 0.3f) {
		// WaitForSeconds uses scaled time, so the delay stretches when timeScale is below 1 and
		// holds while it is 0.
		yield return new WaitForSeconds(delay);
		FMOD_StudioSystem.instance.PlayOneShot(sound, Vector3.zero, volume);
	}
	
	void OnDisable() {
		// Clears the static reference so instance returns null once the playing object is disabled
		// or destroyed; a second copy destroying itself in Awake leaves it alone.
		if (gInstance == this)
			gInstance = null;
	}
}
