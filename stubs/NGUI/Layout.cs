// Stand-in for NGUI 3.x: UIGrid and UITable layout, UIScrollView (no scrolling), NGUITools.Destroy and NGUIMath.OverlayPosition.
using UnityEngine;

/// <summary>Lays active children out in cells, maxPerLine to a row (0: one row), top-left first.</summary>
public class UIGrid : UIWidgetContainer
{
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public int maxPerLine;

	bool mReposition;

	/// <summary>Lays the children out on the next Update.</summary>
	public bool repositionNow { set { if (value) { mReposition = true; enabled = true; } } }

	void Start() { Reposition(); }

	void Update() { if (mReposition) Reposition(); }

	public virtual void Reposition()
	{
		mReposition = false;
		int x = 0, y = 0;
		foreach (Transform t in transform)
		{
			if (!t.gameObject.activeSelf) continue;
			t.localPosition = new Vector3(cellWidth * x, -cellHeight * y, t.localPosition.z);
			if (maxPerLine > 0 && ++x >= maxPerLine) { x = 0; ++y; }
			else if (maxPerLine <= 0) ++x;
		}
	}

	public void AddChild(Transform trans)
	{
		trans.parent = transform;
		Reposition();
	}
}

/// <summary>Stacks active children downwards, each taking the height of its first widget.</summary>
public class UITable : UIWidgetContainer
{
	bool mReposition;

	public bool repositionNow { set { if (value) { mReposition = true; enabled = true; } } }

	void Start() { Reposition(); }

	void Update() { if (mReposition) Reposition(); }

	public virtual void Reposition()
	{
		mReposition = false;
		float y = 0f;
		foreach (Transform t in transform)
		{
			if (!t.gameObject.activeSelf) continue;
			t.localPosition = new Vector3(t.localPosition.x, y, t.localPosition.z);
			UIWidget w = t.GetComponentInChildren<UIWidget>();
			if (w != null) y -= w.height;
		}
	}
}

/// <summary>Holds its content where it is: nothing is dragged here.</summary>
public class UIScrollView : MonoBehaviour
{
	public void ResetPosition() { }

	public virtual void SetDragAmount(float x, float y, bool updateScrollbars) { }

	public void UpdatePosition() { }
}

public static class NGUITools
{
	/// <summary>Detaches a GameObject (or a Transform's GameObject) from its parent at once, then destroys it.</summary>
	public static void Destroy(Object obj)
	{
		if (obj == null) return;
		if (obj is Transform) obj = ((Transform)obj).gameObject;
		GameObject go = obj as GameObject;
		if (go != null) go.transform.parent = null;
		Object.Destroy(obj);
	}
}

public static class NGUIMath
{
	/// <summary>Puts trans over the screen point of worldPos as seen by worldCam, through the UI camera.</summary>
	public static void OverlayPosition(this Transform trans, Vector3 worldPos, Camera worldCam)
	{
		Camera ui = UICamera.mainCamera;
		if (ui == null) return;
		trans.position = ui.ScreenToWorldPoint(worldCam.WorldToScreenPoint(worldPos));
	}
}
