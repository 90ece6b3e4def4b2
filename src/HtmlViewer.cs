using System;
using Awesomium.Unity;
using UnityEngine;

// Html viewer shows a hardcoded .html file

public class HtmlViewer : MonoBehaviour 
{
	[SerializeField] private string _setURL;	
	[SerializeField] private WebUIComponent _webComponent;
	
	public string SetURL
	{
		set { _setURL = value; }
	}

	 /// <summary>
	 /// Loads the file from StreamingAssets/HTML/ and shows the texture. In the Editor it only logs
	 /// an error.
	 /// </summary>
	 void OnEnable()
    {
        if(Application.isEditor)
        {
            Debug.LogError("Cannot open HTML in Editor mode.");
            return;
        }	
		string path = Application.streamingAssetsPath + "/HTML/" + _setURL;
		// The rooted local path becomes a file URI for the web component.
		var uri = new Uri(path);
		_webComponent.GetComponent<HtmlTexture>().Show();
		_webComponent.Source = uri;
    }
	 void OnDisable()
    {
        if(Application.isEditor)
        {
            Debug.LogError("Cannot open HTML in Editor mode.");
            return;
        }	
		_webComponent.GetComponent<HtmlTexture>().Hide();
    }
}
