/*
 * Cycles an optional animated cursor and watches typed input for a password that opens a cheat
 * menu. The cursor coroutine runs for the object's life. Space and Backspace switch the static
 * AlternateCursor flag that the coroutine reads. The password check runs only while
 * Development.CheatsEnabled is true.
 */
using System.Collections;
using UnityEngine;

public class Cheats : MonoBehaviour
{
    public GameObject CheatMenu;
    public string cheatPass = "iddqd";
    public int speed = 10;
    public Texture2D[] cursorTexture;

    private int idxCursor = 0;

    /// <summary>
    /// Number of password characters matched so far; reaching cheatPass.Length opens the menu.
    /// </summary>
    private int idx = 0;

    public static bool AlternateCursor = false;

    void Awake()
    {
        ShowCheatMenu(false);
    }

    void Start()
    {
        StartCoroutine(ChangeCursorIndex ());
    }

    IEnumerator ChangeCursorIndex ()
    {
        while (true)
        {
            idxCursor++;
            // Wraps to 0; the increment runs before the texture is used, so the first frame shown
            // is index 1.
            if (idxCursor == cursorTexture.Length) {
                idxCursor = 0;
            }
            if (AlternateCursor)
            {
                Cursor.SetCursor (cursorTexture[idxCursor], Vector2.zero, CursorMode.Auto);
            }
            else
            {
                Cursor.SetCursor (null, Vector2.zero, CursorMode.Auto);
            }
            // Each frame lasts 1/speed seconds, e.g. speed 10 gives 0.1 s per frame.
            yield return new WaitForSeconds (1.0f / speed);
        }
    }

    void OnDisable() {
        Cursor.SetCursor (null, Vector2.zero, CursorMode.Auto);
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space))
        {
            AlternateCursor = true;
        }
        if (Input.GetKeyDown(KeyCode.Backspace))
        {
            AlternateCursor = false;
        }
        if (!Development.CheatsEnabled)
        {
            return;
        }
        // Once the password is matched, input is ignored until ShowCheatMenu(false) resets idx.
        if (idx == cheatPass.Length)
        {
            return;
        }
        foreach (char c in Input.inputString)
        {
            if (cheatPass[idx] == c)
            {
                idx++;
            }
            else
            {
                // A wrong character restarts matching from the first password character.
                idx = 0;
            }
        }

        if (idx == cheatPass.Length)
            ShowCheatMenu(true);
    }

    private void ShowCheatMenu(bool show)
    {
        if (CheatMenu != null)
        {
            CheatMenu.SetActive(show);
        }

        if (!show)
            idx = 0;
    }

    public void CloseCheats()
    {
        ShowCheatMenu(false);
    }

    public void AutoWin()
    {
        UnityMain.Instance.game.AutoWin();
    }
}
