/*
 * Holds the error code to message table, edited as a Unity asset. GetError returns the first
 * matching message, or an empty string when the code isn't listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MultiplayerErrors : ScriptableObject
{
    [SerializeField]
    private List<Error> _errors;

    public string GetError(int errorCode)
    {
        Error error = _errors.FirstOrDefault(obj => obj.errorCode == errorCode);

        return error != null ? error.error : string.Empty;
    }

    [Serializable]
    private class Error
    {
        [SerializeField]
        public int errorCode;

        [SerializeField]
        public string error;
    }
}
