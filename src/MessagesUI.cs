/*
 * Collects title and message entries in one TextMeshPro text. Awake clears it, each entry ends
 * with a blank line, and Close hides the object.
 */
using UnityEngine;
using TMPro;

public class MessagesUI : MonoBehaviour 
{
	[SerializeField]
	TextMeshPro text;

	void Awake()
	{
		text.text = string.Empty; ;
	}

	public void AddMessage( string title, string msg )
	{
		TextMeshPro tmpf = text;
		string scrap = tmpf.text;
		tmpf.text = scrap + "\n" + title + "\n" + msg + "\n\n";
	}

	public void Close()
	{
		this.gameObject.SetActive( false );
	}
}
