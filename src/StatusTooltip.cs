/*
 * Shows multiplayer request status in a sibling Tooltip. The request text stays up with animated
 * dots while waiting, and the response replaces it and then fades out.
 */
using UnityEngine;

public class StatusTooltip : MonoBehaviour {

    [SerializeField]
    private float _dotsDelay;

    private Tooltip _tooltip;

    private float _delay;
    private int _dots;

    private bool _requestInProgress;

    void Awake() {
        _tooltip = GetComponent<Tooltip>();

        _dots = 0;

        _requestInProgress = false;

        MultiplayerEvents.RequestSentEvent += HandleRequestSentEvent;
        MultiplayerEvents.RequestCallbackEvent += HandleRequestCallbackEvent;
    }

    void OnDestroy() {
        // Unsubscribing from the static events stops them from calling into a destroyed component.
        MultiplayerEvents.RequestSentEvent -= HandleRequestSentEvent;
        MultiplayerEvents.RequestCallbackEvent -= HandleRequestCallbackEvent;
    }

    void HandleRequestSentEvent(string request) {
        _tooltip.Show(request, false);

        // A zero delay makes the first dot appear on the next frame.
        _delay = 0.0f;
        _requestInProgress = true;
        _dots = 0;
    }

    void HandleRequestCallbackEvent(string response) {
        _tooltip.Show(response, true);

        _requestInProgress = false;
    }

    void Update() {
        if (_requestInProgress) {
            _delay -= Time.deltaTime;
            if (_delay <= 0.0f) {
                _delay = _dotsDelay;
                // Dots count 1, 2, 3, adding one '.' each time, then wrap to 0 and strip the three
                // added, giving "text", "text.", "text..", "text..." and back.
                _dots  = (_dots + 1) % 4;

                if (_dots == 0) {
                    _tooltip.text = _tooltip.text.Remove(_tooltip.text.Length - 3);
                    return;
                }

                _tooltip.text += '.';
            }
        }
    }
}
