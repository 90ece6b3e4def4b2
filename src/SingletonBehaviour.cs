using UnityEngine;

/// <summary>
/// MonoBehaviour kept across level loads. Subclasses that override Awake call base.Awake and
/// destroy their own duplicates.
/// </summary>
public class Singleton : MonoBehaviour {

	protected virtual void Awake() {
		DontDestroyOnLoad(gameObject);
	}
}
