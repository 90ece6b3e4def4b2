// Stand-in for NGUI 3.x: EventDelegate, UIEventListener, UIButtonColor/UIButton, UIKeyBinding and UICamera; clicks arrive as OnClick/OnPress messages.
using System.Collections.Generic;
using UnityEngine;

public class EventDelegate
{
	public delegate void Callback();

	readonly Callback mCallback;

	public EventDelegate(Callback call) { mCallback = call; }

	/// <summary>Calls the target unless it is a destroyed Unity object.</summary>
	internal bool Execute()
	{
		if (mCallback == null || (mCallback.Target is Object o && o == null)) return false;
		mCallback();
		return true;
	}

	public static EventDelegate Add(List<EventDelegate> list, Callback callback)
	{
		foreach (EventDelegate d in list) if (d.mCallback == callback) return d;
		var del = new EventDelegate(callback);
		list.Add(del);
		return del;
	}

	internal static void Add(List<EventDelegate> list, EventDelegate del)
	{
		if (!list.Contains(del)) list.Add(del);
	}

	public static void Execute(List<EventDelegate> list)
	{
		if (list != null) foreach (EventDelegate d in list.ToArray()) d.Execute();
	}
}

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate(GameObject go);
	public delegate void BoolDelegate(GameObject go, bool state);

	public VoidDelegate onClick;
	public BoolDelegate onPress;

	public static UIEventListener Get(GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		if (listener == null) listener = go.AddComponent<UIEventListener>();
		return listener;
	}

	void OnClick() { if (onClick != null) onClick(gameObject); }

	void OnPress(bool isPressed) { if (onPress != null) onPress(gameObject, isPressed); }
}

public class UIButtonColor : UIWidgetContainer
{
	public Color defaultColor = Color.white;
}

public class UIButton : UIButtonColor
{
	/// <summary>The button whose onClick list is running.</summary>
	public static UIButton current;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	public bool isEnabled { get; set; } = true;

	void OnClick()
	{
		if (current != null || !isEnabled) return;
		current = this;
		EventDelegate.Execute(onClick);
		current = null;
	}
}

/// <summary>Sends OnClick to its object when its key is released with its modifier (None: any) held.</summary>
public class UIKeyBinding : MonoBehaviour
{
	public enum Modifier { None, Shift, Control, Alt }

	public KeyCode keyCode;
	public Modifier modifier;

	void Update()
	{
		if (!Input.GetKeyUp(keyCode)) return;
		bool held = modifier == Modifier.None
			|| (modifier == Modifier.Alt && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
			|| (modifier == Modifier.Control && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
			|| (modifier == Modifier.Shift && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)));
		if (held) gameObject.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);
	}
}

/// <summary>No pointer input reaches the UI here: rays hit nothing.</summary>
public class UICamera : MonoBehaviour
{
	/// <summary>The camera of the first UICamera in the scene.</summary>
	public static Camera mainCamera
	{
		get
		{
			UICamera ui = FindObjectOfType<UICamera>();
			return ui != null ? ui.camera : null;
		}
	}

	public static bool isOverUI { get { return false; } }

	public static bool Raycast(Vector3 inPos) { return false; }
}
