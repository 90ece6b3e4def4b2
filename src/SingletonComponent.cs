/*
 * Keeps one component of type T. Instance finds it in the scene or creates a named GameObject for
 * it, and Awake destroys the GameObject of any later copy.
 */
using UnityEngine;

public class SingletonComponent<T> : MonoBehaviour where T : MonoBehaviour {
    protected static T _instance;
    public static T Instance {
        get {
            if (_instance == null) {
                _instance = FindObjectOfType<T>();
                if(_instance == null) {
                    var go = new GameObject();
                    _instance = go.AddComponent<T>();
                    go.name = "(singleton)" + typeof(T);
                }
            }
            return _instance;
        }
    }

    protected void Awake () {
        if (_instance == null)
            _instance = gameObject.GetComponent<T>();
        else
            Destroy(this.gameObject);
    }

    /// <summary>
    /// Only the registered instance clears the static field, so a destroyed duplicate leaves it in
    /// place.
    /// </summary>
    private void OnDestroy() {
        if (_instance == gameObject.GetComponent<T>()) {
            _instance = null;
        }
    }
}
