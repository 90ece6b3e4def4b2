/*
 * Places and sizes a GUITexture that shows a web page so it covers the screen area between two
 * marker objects. The web component is sized to the same number of pixels.
 */
using Awesomium.Unity;
using UnityEngine;

[RequireComponent(typeof(WebUIComponentHandler))]
[RequireComponent(typeof(WebUIComponent))]
[RequireComponent(typeof(GUITexture))]
public class HtmlTexture : MonoBehaviour {
	[SerializeField] public GameObject _lowerLeft;
	[SerializeField] public GameObject _upperRight;
	
	private GUITexture _webTexture;
	private WebUIComponent _webComponent;
	
	void Awake () 
	{		
		_webTexture = GetComponent<GUITexture>();
		_webComponent = GetComponent<WebUIComponent>();
	}
	
	public void Show()
	{
		SetRect();
	}
	
	public void Hide()
	{
		// A y of -3 lies outside the 0 to 1 screen fractions that SetRect uses for the position,
		// so this moves the texture off screen.
		this.transform.localPosition = new Vector3(0, -3, 0);
	}
	
	// set the Rect for web2d.GUITexture
	private void SetRect () 
	{		
		// debug screen position quad markers 
		var screenPosLL = UICamera.mainCamera.WorldToScreenPoint(_lowerLeft.transform.position);
		var screenPosUR = UICamera.mainCamera.WorldToScreenPoint(_upperRight.transform.position);
				
		// set position as a percentage of the native screen resolution		
		var posX = (screenPosLL.x / Screen.width);
		// For example, a lower-left marker at pixel (192, 108) on a 1920 by 1080 screen gives
		// (0.1, 0.1).
		var posY = (screenPosLL.y / Screen.height);
		

		var pixWidth  = screenPosUR.x - screenPosLL.x;
		var pixHeight = screenPosUR.y - screenPosLL.y;
		
		this.transform.localPosition = new Vector3(posX, posY, 0);
		Debug.Log(this.transform.localPosition);
		
		// The inset starts at the anchored position and takes the span between the markers, in
		// pixels, as its size.
		_webTexture.pixelInset = new Rect(
											0,
											0,
											pixWidth, 
											pixHeight);

		_webComponent.Width = (int)(pixWidth);
		_webComponent.Height = (int)pixHeight;
		
	}
}
