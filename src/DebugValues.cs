/*
 * Shows a live text readout of the game phase and the upload, replay, multiplayer-wait, download
 * and error flags kept on UnityMain, written into the attached GUIText each frame.
 */
using UnityEngine;

using System.Text;

public class DebugValues : MonoBehaviour
{

    public float updateInterval = 0.5F;

    private float timeleft; // Left time for current interval
    private StringBuilder s;


    public DebugValues() { }

    void Start()
    {
        // Without a GUIText component the behaviour disables itself, so Update never runs.
        if (!guiText)
        {
            enabled = false;
            return;
        }

        timeleft = updateInterval;
    }

    void Update()
    {
        // A fresh builder each frame keeps the text from growing; when UnityMain has no instance,
        // the early return leaves the previous text on screen.
        s = new StringBuilder();

        if (UnityMain.Instance == null)
            return;

        s.Append("Phase: " + UnityMain.Instance.game.State.Phase.Phase + "\n\n\n");

        s.Append("Upload: " + UnityMain.UploadCheck + "\n\n\n");
        s.Append("Have winner: " + UnityMain.NoMoreUploadsWeHaveAWinner + "\n");
        s.Append("Replay: " + UnityMain.RunningReplays + "\n\n");

        s.Append("Waiting for MP: " + UnityMain.IsWaitingForMP + "\n");
        s.Append("Downloading: " + UnityMain.StartedDownload + "\n");

        s.Append("Error: " + UnityMain.ErrorHasBeenSignaled);


        guiText.text = s.ToString();
    }
}
