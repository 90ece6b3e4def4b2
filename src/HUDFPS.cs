using UnityEngine;

public class HUDFPS : MonoBehaviour
{

    public float updateInterval = 0.5F;

    private float accum = 0; // FPS accumulated over the interval
    private int frames = 0; // Frames drawn over the interval
    private float timeleft; // Left time for current interval

    void Start()
    {
        // Caps the frame rate at 60 for the whole application, not only for this overlay.
        Application.targetFrameRate = 60;

        if (!guiText)
        {
            enabled = false;
            return;
        }

        timeleft = updateInterval;
    }

    void Update()
    {
        // Timing
        timeleft -= Time.deltaTime;
        // Adds each frame's rate scaled by timeScale. At 0.02 s per frame and timeScale 1, each
        // frame adds 50.
        accum += Time.timeScale / Time.deltaTime;
        ++frames;

        // Interval ended - update GUI text and start new interval
        if (timeleft <= 0.0)
        {
            // display two fractional digits (f2 format)
            float fps = accum / frames;
            // The rate is averaged over the interval. For example, 25 frames summing 1250 show
            // "50.00 FPS".
            string format = System.String.Format("{0:F2} FPS", fps);
            guiText.text = format;
            if (fps < 10)
                guiText.material.color = Color.red;
            else
                if (fps < 30)
                    guiText.material.color = Color.yellow;
                else
                    guiText.material.color = Color.green;

            timeleft = updateInterval;
            accum = 0.0F;
            frames = 0;
        }
    }
}
