/*
 * Plain data holder for a player's name, side number and award count.
 */
using UnityEngine;

public class ChallengePlayer {
	
	public string Name;
	public int Side;
	public int Awards;

}
