// Stand-in for the FMOD Studio legacy Unity integration: FMOD_StudioSystem and FMOD_StudioEventEmitter; no sound is played.
using UnityEngine;

public class FMOD_StudioSystem
{
	static FMOD_StudioSystem _instance;

	public static FMOD_StudioSystem instance { get { return _instance ?? (_instance = new FMOD_StudioSystem()); } }

	public void PlayOneShot(string path, Vector3 position) { }

	public void PlayOneShot(string path, Vector3 position, float volume) { }
}

public class FMOD_StudioEventEmitter : MonoBehaviour
{
	public string path = "";

	public void Play() { }

	public void StartEvent() { }

	public void Stop() { }
}
