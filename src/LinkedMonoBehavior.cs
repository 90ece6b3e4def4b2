using UnityEngine;

/// <summary>
/// Behaviour that resolves references into other scenes; RootGUIController calls SetupLinks on
/// every instance, inactive ones too, after each level load.
/// </summary>
public class LinkedMonoBehavior : MonoBehaviour {

	public virtual void SetupLinks() {
	}
}
