/*
 * Shows a count badge for the player's matches. On enable it hides its sprites and labels,
 * subscribes to server events and requests the match list from SSMatch.AllMatches; each server
 * event requests the list again. The callback sums a count per match and shows the total, or hides
 * the badge when the total is zero. The match whose ID is in GameSetup.MatchID adds its chat count
 * instead of its badge count, and that ID is then cleared both here and in GameSetup.
 */
using UnityEngine;
using System.Collections.Generic;
using veltatia;

public class Badge : MonoBehaviour
{
	public string excludeMatchID = string.Empty;

	/// <summary>
	/// This runs asynchronously after AllMatches completes. On failure nothing is changed, so the
	/// badge keeps whatever visibility it had.
	/// </summary>
	void MatchesCallback( bool aSuccess, string anError, List<SSMatch> aMatches )
	{
		GameSetup gs = GameObject.Find( "GameSetup" ).GetComponent<GameSetup>();

		excludeMatchID = gs.MatchID;

		if( aSuccess )
			{
			int		count	= 0;

			foreach( SSMatch match in aMatches )
				{
				if( match.ID == excludeMatchID )
					{
					count += match.ChatCount;
					excludeMatchID = string.Empty;
					gs.MatchID = string.Empty;
					}
				else
					count += match.BadgeCount;
				}

			if( count == 0 )
				HideComponents();
			else
				{
				SetNumber( count );
				foreach( UISprite sp in GetComponentsInChildren<UISprite>() )
					sp.enabled = true;
				foreach( UILabel sp in GetComponentsInChildren<UILabel>() )
					sp.enabled = true;
				}
			}
	}


	void HideComponents()
		{
		foreach( UISprite sp in GetComponentsInChildren<UISprite>() )
			sp.enabled = false;
		foreach( UILabel sp in GetComponentsInChildren<UILabel>() )
			sp.enabled = false;
		}

	public void OnDisable()
		{
		if( AsyncHydra.Instance != null )
			AsyncHydra.Instance.ServerEvent -= ServerUpdate;
		}


	public void OnEnable()
		{
		AsyncHydra.Instance.ServerEvent += ServerUpdate;
		HideComponents();

		// does not have a session, no updating
		if( AsyncHydra.Instance.IsAuthenticated() )
			{
			Debug.Log( "checking matches" );
			SSMatch.AllMatches( MatchesCallback );
			}
		}

	public void ServerUpdate( object aSender, SSServerEventArgs args )
		{
			Debug.Log( "checking matches" );
			SSMatch.AllMatches( MatchesCallback );
		}

	public void SetNumber( int aValue )
		{
		foreach( UILabel label in GetComponentsInChildren<UILabel>() )
			if( label.gameObject.name == "BadgeLabel" )
				label.text = aValue.ToString();
		}
}
