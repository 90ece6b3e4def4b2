using UnityEngine;

/// <summary>
/// Base of the per-scene GUI controllers; RootGUIController calls Initialize on every active one
/// after a level has loaded and its links are set up.
/// </summary>
public class VeltatiaGUIController : MonoBehaviour {

	public virtual void Initialize() {
	}
}
