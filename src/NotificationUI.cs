/*
 * Shows the available-match count in a sibling Tooltip that fades out, and switches to the online
 * play level.
 */
using UnityEngine;

public class NotificationUI : MonoBehaviour {

    private Tooltip _tooltip;

    void Awake() {
        _tooltip = GetComponent<Tooltip>();
    }

    public void JumpToOnline() {
        RootGUIController.Instance.ChangeLevel("Play", "OP.0", false);
    }

    public void Show(int count) {
        _tooltip.Show("PBEM available matches: " + count, true);
    }
}
