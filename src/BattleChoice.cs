/*
 * Sets up one battle-selection entry. Start loads BattleMeta from BattleFile, writes the
 * upper-cased battle name into the child label named BattleName, and shows only the child sprite
 * whose name matches the battle's status. If loading throws, the object is deactivated and no
 * label or sprite is touched.
 */
using UnityEngine;
using zaldatro;
using veltatia;

public class BattleChoice : MonoBehaviour
{
	public string			BattleFile;		// “Battle_1588/battle.battle”
	public BattleMeta		Meta;

	void Start()
		{
		try
		{
		// Installs the file reader on the FileIO singleton before BattleMeta is built from
		// BattleFile.
		FileIO.Instance.ReadFileMethod = zaldatro.Utilities.ReadFileText;

		Debug.LogError( "Load meta file: " + BattleFile );
		Meta = new BattleMeta( BattleFile );
		}
		catch( System.Exception ex )
		{
		Debug.LogWarning( "Unable to load battle from " + BattleFile + " " + ex );
		gameObject.SetActive( false );
		return;
		}

		foreach( UILabel label in GetComponentsInChildren<UILabel>() )
			if( label.gameObject.name == "BattleName" )
				label.text = Meta.Name.ToUpper();

		foreach( UISprite sprite in GetComponentsInChildren<UISprite>() )
			{
			// Sprites with any other name are left unchanged.
			if( sprite.gameObject.name == "Construction" )
				sprite.gameObject.SetActive( Meta.BattleStatus == BattleMeta.BattleStatusType.ComingSoon );
			else
			if( sprite.gameObject.name == "Locked" )
				sprite.gameObject.SetActive( Meta.BattleStatus == BattleMeta.BattleStatusType.Locked );
			else
			if( sprite.gameObject.name == "New" )
				sprite.gameObject.SetActive( Meta.BattleStatus == BattleMeta.BattleStatusType.NewLocked );
			else
			if( sprite.gameObject.name == "Waiting" )
				sprite.gameObject.SetActive( Meta.BattleStatus == BattleMeta.BattleStatusType.Waiting );
			else
			if( sprite.gameObject.name == "Pick" )
				sprite.gameObject.SetActive( Meta.BattleStatus == BattleMeta.BattleStatusType.Playable );
			}
		}

	void Update()
		{

		}
}
