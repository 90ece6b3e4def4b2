using UnityEngine;

/// <summary>
/// Glides this object (the camera rig) to a point. A flight ends on arrival or when the map limits
/// stop it: InputManager sets StopPanning when it clamps the camera.
/// </summary>
public class ZALVINIAPan : MonoBehaviour
{
	public static bool StopPanning;

	public float speed = 5f;

	private Vector3 target;
	private bool flying;

	public void FlyTo(Vector3 location)
	{
		target = new Vector3(location.x, location.y, transform.position.z);
		StopPanning = false;
		flying = true;
	}

	void Update()
	{
		if (!flying)
			return;
		target.z = transform.position.z;
		transform.position = Vector3.Lerp(transform.position, target, Mathf.Clamp01(speed * Time.deltaTime));
		if (InputManager.Instance != null)
			InputManager.Instance.CheckMargins();
		if (StopPanning || new Vector2(transform.position.x - target.x, transform.position.y - target.y).sqrMagnitude < 1f)
		{
			flying = false;
			StopPanning = false;
		}
	}
}
