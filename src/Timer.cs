/*
 * Counts down in real time, so time scale does not affect it, and fires a callback once on
 * reaching zero. Pause freezes the last value that GetTimeLeft reports.
 */
using UnityEngine;
using System;

using Object = System.Object;

public class Timer : MonoBehaviour {
    float _initialTime;
    float _time;
    float _realTimeSinceStartup;

    bool _isOn;

    Action _callback;

    public Timer() { }

    public float GetTimeLeft() {
        return _time; 
    }

    public void StartTimer(float time, float realTimeSinceStartup, Action callback) {
        _initialTime = _time = time;
        _realTimeSinceStartup = realTimeSinceStartup;
        _callback = callback;
        _isOn = true;        
    }

    public void Pause() {
        _isOn = false;
    }

    void Update() {
        if (!_isOn) {
            return;
        }

        // Elapsed time runs from the supplied start stamp, not from the StartTimer call: 10 s with
        // a stamp 3 s old reads 7 s at once.
        _time = Mathf.Max(0, _initialTime - (Time.realtimeSinceStartup - _realTimeSinceStartup));

        if (_time <= 0) {
            _isOn = false;

            if (_callback != null) {
                _callback();
            }
        }
    }


}
