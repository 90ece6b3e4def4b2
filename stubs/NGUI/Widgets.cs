// Stand-in for NGUI 3.x: the widgets (UIRect, UIWidget, UILabel, UISprite, UIPanel, UIInput and the UIWidgetContainer controls) as data holders.
using System.Collections.Generic;
using UnityEngine;

public abstract class UIRect : MonoBehaviour
{
	public class AnchorPoint
	{
		public Transform target;
		public float relative;
		public int absolute;
	}

	public AnchorPoint leftAnchor = new AnchorPoint { relative = 0f };
	public AnchorPoint rightAnchor = new AnchorPoint { relative = 1f };

	float mAlpha = 1f;

	public virtual float alpha { get { return mAlpha; } set { mAlpha = value; } }
}

public class UIWidget : UIRect
{
	public int width = 100;
	public int height = 100;
	public Color color = Color.white;

	public override float alpha { get { return color.a; } set { color.a = value; } }

	/// <summary>Corners around the centre pivot: bottom-left, top-left, top-right, bottom-right.</summary>
	public Vector3[] worldCorners
	{
		get
		{
			Vector3 p = transform.position;
			float w = width * 0.5f, h = height * 0.5f;
			return new[] { new Vector3(p.x - w, p.y - h, p.z), new Vector3(p.x - w, p.y + h, p.z), new Vector3(p.x + w, p.y + h, p.z), new Vector3(p.x + w, p.y - h, p.z) };
		}
	}

	/// <summary>Rounds the position to whole pixels; there is no atlas to take a native size from.</summary>
	public virtual void MakePixelPerfect()
	{
		Vector3 p = transform.localPosition;
		transform.localPosition = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), Mathf.Round(p.z));
	}
}

public class UILabel : UIWidget
{
	public string text = "";
	public FontStyle fontStyle;
}

public class UIBasicSprite : UIWidget
{
	public enum Flip { Nothing, Horizontally, Vertically, Both }

	public Flip flip;
}

public class UISprite : UIBasicSprite
{
	public string spriteName;
}

public class UIPanel : UIRect
{
	/// <summary>Clip region: centre x, y and size z (width), w (height); the screen by default.</summary>
	public Vector4 finalClipRegion = new Vector4 { z = Screen.width, w = Screen.height };

	public float width { get { return finalClipRegion.z; } }
	public float height { get { return finalClipRegion.w; } }
}

public class UIInput : MonoBehaviour
{
	public List<EventDelegate> onChange = new List<EventDelegate>();

	string mValue = "";

	/// <summary>Setting a different value runs onChange.</summary>
	public string value
	{
		get { return mValue; }
		set
		{
			if (value == null) value = "";
			if (mValue == value) return;
			mValue = value;
			EventDelegate.Execute(onChange);
		}
	}
}

public abstract class UIWidgetContainer : MonoBehaviour { }

public class UIProgressBar : UIWidgetContainer
{
	public float value = 1f;
}

public class UISlider : UIProgressBar { }

public class UIScrollBar : UISlider { }

public class UIPopupList : UIWidgetContainer
{
	public string value;
}

public class UIToggle : UIWidgetContainer { }

public class UIRoot : MonoBehaviour { }
