/*
 * Maps keys to board commands. Awake builds a list in which each entry pairs a key and modifier
 * with the name of a method to call. Start adds one NGUI UIKeyBinding per entry to this object.
 * When an OnClick message reaches the object, every entry whose key went up this frame, with its
 * modifier held, sends its method name to the BoardSceneController.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class KeyboardShortcuts : MonoBehaviour
{
    public List<KeyboardShortcut> shortcuts;

    private BoardSceneController boardController;

    private void  Awake()
    {
        this.shortcuts = new List<KeyboardShortcut>();

        this.shortcuts.Add(new KeyboardShortcut(KeyCode.Tab, "NextButtonClicked"));
        // Shift+Z sends UndoButtonClicked. Tab and Escape need no modifier.
        this.shortcuts.Add(new KeyboardShortcut(KeyCode.Z, UIKeyBinding.Modifier.Shift, "UndoButtonClicked"));
        this.shortcuts.Add(new KeyboardShortcut(KeyCode.Escape, "FlyoutMenuButtonClicked"));
    }

    private void  Start()
    {
        foreach (KeyboardShortcut s in this.shortcuts)
        {
            UIKeyBinding k = this.gameObject.AddComponent<UIKeyBinding>();
            k.keyCode = s.keyCode;
            k.modifier = s.modifier;
        }
    }

    private void  Update()
    {
    }

    private void  OnClick()
    {
        // The board controller is looked up again on each click, so it must exist in the scene
        // when a shortcut fires.
        this.boardController = Object.FindObjectOfType<BoardSceneController>();
        foreach (KeyboardShortcut s in this.shortcuts)
        {
            if (Input.GetKeyUp(s.keyCode) && KeyboardShortcuts.IsModifierActive(s.modifier))
            {
                // DontRequireReceiver means a missing method raises no error, so a misspelled
                // callback name has no effect.
                this.boardController.gameObject.SendMessage(s.callback, this.gameObject, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    /// <summary>
    /// None always passes. Alt, Control and Shift pass when either the left or right key is held.
    /// Any other value fails. Extra held modifiers are not checked, so Shift+Tab still matches Tab.
    /// </summary>
    private static bool IsModifierActive(UIKeyBinding.Modifier modifier)
    {
        if (modifier == UIKeyBinding.Modifier.None)
        {
            return true;
        }

        if (modifier == UIKeyBinding.Modifier.Alt)
        {
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                return true;
            }
        }
        else if (modifier == UIKeyBinding.Modifier.Control)
        {
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                return true;
            }
        }
        else if (modifier == UIKeyBinding.Modifier.Shift)
        {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Holds a key, a modifier and the name of the board method to call. The fields are readonly
    /// and set only in the constructors.
    /// </summary>
    [Serializable]
    public class KeyboardShortcut
    {
        public readonly KeyCode keyCode;
        public readonly UIKeyBinding.Modifier modifier;
        public readonly string callback;

        /// <summary>
        /// A shortcut built without a modifier uses None, so it fires whether or not a modifier key
        /// is held.
        /// </summary>
        public KeyboardShortcut(KeyCode k, string c)
        {
            this.keyCode = k;
            this.modifier = UIKeyBinding.Modifier.None;
            this.callback = c;
        }

        public KeyboardShortcut(KeyCode k, UIKeyBinding.Modifier m, string c)
        {
            this.keyCode = k;
            this.modifier = m;
            this.callback = c;
        }

        public override string ToString()
        {
            return this.keyCode + " " + this.modifier + " " + this.callback;
        }
    }
}
