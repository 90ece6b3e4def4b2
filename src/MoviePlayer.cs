/*
 * Plays the movie texture on this renderer's material at Start. The Jump button toggles pause and
 * play, and BackToMenu loads the "Title" scene.
 */
using UnityEngine;

public class MoviePlayer : MonoBehaviour
{
	void Start()
	{
		MovieTexture movie = (MovieTexture)GetComponent<Renderer>().material.mainTexture;
		movie.Play ();
	}

	void Update()
	{
		if (Input.GetButtonDown ("Jump")) {
			MovieTexture movie = (MovieTexture)GetComponent<Renderer>().material.mainTexture;
			
			if (movie.isPlaying) {
				movie.Pause ();
			} else {
				movie.Play ();
			}
		}
	}

	public void BackToMenu()
	{
		Application.LoadLevel ("Title");
	}
}
