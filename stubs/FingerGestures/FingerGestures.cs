// Stand-in for FingerGestures 3.x: the global touch filter, the gesture types and the Centimeters extension; no touches arrive.
using UnityEngine;

public class FingerGestures
{
	public delegate bool GlobalTouchFilterDelegate(int fingerIndex, Vector2 position);

	public static GlobalTouchFilterDelegate GlobalTouchFilter;
}

public class Gesture
{
	public Vector2 Position;
}

public class TapGesture : Gesture { }

public class PinchGesture : Gesture
{
	public float Delta;
}

public static class FingerGesturesExtensions
{
	/// <summary>Screen pixels to centimetres at a 96 dpi screen.</summary>
	public static float Centimeters(this float pixels) { return pixels * 2.54f / 96f; }
}
