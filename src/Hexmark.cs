/*
 * Drives one hex highlight sprite that starts transparent and hidden. It fades in to alpha 0.25 or
 * out to 0 in steps of 0.1 every 10 ms, and can swap in a line-of-sight tint and back. The fade
 * coroutines share the factor field: its sign marks which fade is running, and each loop stops
 * once the other fade changes it.
 */
using System.Collections;
using UnityEngine;


[RequireComponent(typeof(SpriteRenderer))]
public class Hexmark : MonoBehaviour
{
    private SpriteRenderer spriteRenderer;
    private float factor;

    /// <summary>
    /// Setting Color also records it in oldColor. Writing spriteRenderer.color directly, as the
    /// line-of-sight switch does, leaves oldColor holding the color to restore.
    /// </summary>
    public Color Color
    {
        get { return spriteRenderer.color; }
        set
        {
            spriteRenderer.color = value;
            oldColor = value;
        }
    }

    public int nr = 0;
    public string Commander;

    private veltatia.Unit unit;

    public bool query = false;

    private Color oldColor;

    public void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        Color = new Color(Color.r, Color.g, Color.b, 0);
        spriteRenderer.enabled = false;
    }

    public void Flash()
    {
        spriteRenderer.enabled = true;
    }

    public void LowIndicator()
    {
        spriteRenderer.enabled = true;
    }

    public void HighIndicator()
    {
        spriteRenderer.enabled = true;
    }

    bool enabledRenderer = false;

    /// <summary>
    /// Acts as a toggle. While Color still equals oldColor, it saves whether the sprite was visible
    /// and shows a stronger green tint if it was, or a faint one if not. Otherwise it restores
    /// oldColor and the saved visibility.
    /// </summary>
    public void SwitchLOSTurnedOn()
    {
        if (oldColor == Color)
        {
            enabledRenderer = spriteRenderer.enabled;
            spriteRenderer.color = enabledRenderer ? new Color(0.141176477f, 0.298039228f, 0.141176477f, 0.454901963f) : new Color(0, 0.298039228f, 0, 0.156862751f);
            spriteRenderer.enabled = true;
        }
        else
        {
            spriteRenderer.color = oldColor;
            spriteRenderer.enabled = enabledRenderer;
        }
    }

    public void TurnOn()
    {
        spriteRenderer.enabled = true;
        if (factor <= 0)
        {
            factor = +0.1f;
            StartCoroutine(FadeIn());
        }
    }


    /// <summary>
    /// From alpha 0 it takes three steps, 0.1, 0.2 and 0.3, and stops once alpha reaches 0.25.
    /// Factor is cleared only then, so a fade cut short by TurnOff keeps its negative factor.
    /// </summary>
    public IEnumerator FadeIn()
    {
        while (Color.a < 0.25f && factor > 0)
        {
            Color = new Color(Color.r, Color.g, Color.b, Color.a + factor);
            yield return new WaitForSeconds(.010f);
        }
        if(Color.a >= 0.25f) factor = 0;
    }

    public IEnumerator FadeOut()
    {
        while (Color.a > 0 && factor < 0)
        {
            Color savedColor = oldColor;
            // Setting Color overwrites oldColor, so while the tint is shown the saved color is put
            // back, keeping the switch able to restore it.
            bool losShown = savedColor != Color;
            Color = new Color(Color.r, Color.g, Color.b, Color.a + factor);
            if (losShown) oldColor = savedColor;
            yield return new WaitForSeconds(.010f);
        }
        if (Color.a <= 0)
        {
            spriteRenderer.enabled = false;
            factor = 0;
        }
    }

    public void TurnOff()
    {
        if (factor >= 0)
        {
            factor = -0.1f;
            StartCoroutine(FadeOut());
        }
    }

    /// <summary>
    /// Hides the sprite at once without touching alpha or factor.
    /// </summary>
    public void ForceOff()
    {
        spriteRenderer.enabled = false;
    }
}
