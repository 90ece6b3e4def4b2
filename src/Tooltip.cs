/*
 * Fades a background sprite and a text label together. Show fades in to full alpha; when fade-out
 * is requested, the tooltip holds for _duration seconds and then fades to zero. Update runs one
 * phase per frame: fade-in, then fade-out, then the hold timer.
 */
using UnityEngine;

public class Tooltip : MonoBehaviour {

    [SerializeField]
    private UISprite _background;

    [SerializeField]
    private TMPro.TextMeshPro _label;

    [SerializeField]
    private float _duration;

    [SerializeField]
    private float _fadeDuration;

    private float _speed;
    private float _alpha;
    private float _currentDuration;

    private bool _fadeOut;
    private bool _showing;
    private bool _fading;

    public string text {
        get { return _label.text; }
        set { _label.text = value; }
    }

    public Vector3 worldLowerLeft {
        get { return _background.worldCorners[0];  }
    }

    public Vector3 worldUpperRight {
        get { return _background.worldCorners[2]; }
    }

    void Awake() {
        // Alpha change per second, e.g. a 0.5 s fade gives 2, so alpha goes from 0 to 1 in half a
        // second.
        _speed = 1.0f / _fadeDuration;
    }

    void SetAlpha(float alpha) {
        // Clamping lets alpha land exactly on 0 or 1, which the equality checks in Update rely on.
        alpha   = Mathf.Clamp01(alpha);
        _alpha  = alpha;

        _background.alpha   = alpha;
        _label.SetAlpha(alpha);
    }

    void Start() {
        SetAlpha(0.0f);
    }

    public void Show(string text, bool fadeOut) {
        _label.text = text;

        // The label is set first; empty text then hides the tooltip instead of showing it.
        if (text == string.Empty) {
            Hide();
            return;
        }

        _fadeOut      = fadeOut;
        // Calling Show again resets the hold timer, and the fade-in continues from the current
        // alpha.
        _currentDuration = 0.0f;
        _showing         = true;
        _fading          = false;
    }

    public void Hide() {
        _showing = _fading = _fadeOut = false;
        SetAlpha(0.0f);
    }

    void Update() {
        if (_showing) {
            SetAlpha(_alpha + _speed * Time.deltaTime);
            if (_alpha == 1.0f) {
                _showing = false;
            }

            return;
        }

        if (_fading) {
            SetAlpha(_alpha - _speed * Time.deltaTime);
            if (_alpha == 0.0f) {
                _fading = false;
            }

            return;
        }

        // The hold timer only advances after the fade-in ends, because the branches above return
        // early.
        if (_fadeOut && _currentDuration < _duration) {
            _currentDuration = Mathf.Min(_duration, _currentDuration + Time.deltaTime);
            if (_currentDuration == _duration) {
                _fading = true;
            }
        }
    }
}

public static class TextMeshProExtensions {
    public static float GetAlpha(this TMPro.TextMeshPro obj) {
        Color color = obj.color;
        return color.a;
    }

    public static void SetAlpha(this TMPro.TextMeshPro obj, float alpha) {
        Color32 color = obj.color;
        // e.g. an alpha of 0.5 becomes byte 127.
        color.a = (byte)(alpha * 255.0f);
        obj.color = color;
    }
}
