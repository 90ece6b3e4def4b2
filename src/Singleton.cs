/*
 * Gives lazy shared access to one T, which Instance creates with new T() on first use.
 */
using UnityEngine;

public class Singleton<T> where T : new()
{
    private static T _instance;
    public static T Instance
    {
        get
        {
            if (_instance == null)
                _instance = default(T) != null ? default(T) : new T();
            return _instance;
        }
    }
}
