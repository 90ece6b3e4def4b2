// The stand-in engine's start: the host's part of Unity's player. It makes the start-up scene's GameInit
// object and runs the player loop until Application.Quit, or until a level loads: there are no scene files
// to show one, so it says so and stops. The log (Debug) goes to the console.
using UnityEngine;

static class Player
{
	static void Main()
	{
		string level = null;
		Application.LevelLoaded += name => level = name;
		Debug.Log("Player: start-up scene: GameInit");
		new GameObject("GameInit").AddComponent<GameInit>();
		while (!Application.isQuitting && level == null)
			PlayerLoop.Tick();
		Debug.Log(level == null ? "Player: Application.Quit" : "Player: level \"" + level + "\" loaded; no scene files to show it, stopping");
	}
}
