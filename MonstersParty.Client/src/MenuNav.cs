/*
 * Turns keyboard and gamepad presses, read each frame through the Input System, into moves over an
 * ordered list of buttons, keeping the EventSystem selection on the button at _index. A move steps
 * by one, or by Columns for up/down, wraps around the list and skips null, inactive or
 * non-interactable buttons. A pick invokes a button's onClick and a back press calls OnBack. While
 * an InputField is being edited, keyboard moves and picks are ignored, except Tab, which steps
 * forward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace MonstersParty.Client
{
    // keyboard + gamepad navigation over a vertical/horizontal button list
    public sealed class MenuNav : MonoBehaviour
    {
        /// <summary>
        /// Order defines navigation; entries may be null, and both Focus and the step loop skip
        /// them.
        /// </summary>
        public readonly List<Button> Items = new List<Button>();
        public bool Horizontal = true;               // left/right move (menus), up/down move (lists)
        /// <summary>
        /// With Columns = 3, pressing down at index 1 moves to index 4.
        /// </summary>
        public int Columns = 1;                      // grid width; this many extra buttons apart for up/down
        public Action OnBack;

        private int _index;
        /// <summary>
        /// Unscaled time before which stick deflection is ignored, giving one move per 0.25 s while
        /// the stick is held.
        /// </summary>
        private float _repeatAt;

        public void SetItems(IEnumerable<Button> buttons)
        {
            Items.Clear();
            Items.AddRange(buttons);
            _index = 0;
            Focus();
        }
        /// <summary>
        /// Only the first button added takes focus, so later additions don't move the selection.
        /// </summary>
        public void Add(Button b) { Items.Add(b); if (Items.Count == 1) Focus(); }

        /// <summary>
        /// Re-enabling the menu always restarts at the first item.
        /// </summary>
        private void OnEnable() { _index = 0; Focus(); }

        /// <summary>
        /// The index is clamped into range and kept even when the button there is null or inactive;
        /// the selection is then left unchanged.
        /// </summary>
        public void Focus()
        {
            if (Items.Count == 0 || EventSystem.current == null) return;
            _index = Mathf.Clamp(_index, 0, Items.Count - 1);
            var b = Items[_index];
            if (b != null && b.gameObject.activeInHierarchy) EventSystem.current.SetSelectedGameObject(b.gameObject);
        }

        // true if any text field is being edited — keyboard nav yields to typing
        private static bool TextFieldFocused()
        {
            var f = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var inp = f != null ? f.GetComponent<InputField>() : null;
            return inp != null && inp.isFocused;
        }

        private void Update()
        {
            if (Items.Count == 0) return;
            int dx = 0, dy = 0; bool pick = false, back = false;

            var kb = Keyboard.current;
            var gp = Gamepad.current;
            bool typing = TextFieldFocused();
            if (kb != null)
            {
                if (!typing)
                {
                    // Later checks overwrite earlier ones: with down and up both pressed, up wins,
                    // and gamepad input below overrides the keyboard.
                    if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) dy = 1;
                    if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) dy = -1;
                    if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) dx = 1;
                    if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) dx = -1;
                    if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) pick = true;
                }
                else if (kb.tabKey.wasPressedThisFrame) dy = 1;
                if (kb.escapeKey.wasPressedThisFrame) back = true;
            }
            if (gp != null)
            {
                if (gp.dpad.down.wasPressedThisFrame) dy = 1;
                if (gp.dpad.up.wasPressedThisFrame) dy = -1;
                if (gp.dpad.right.wasPressedThisFrame) dx = 1;
                if (gp.dpad.left.wasPressedThisFrame) dx = -1;
                var stick = gp.leftStick.ReadValue();
                // Needs deflection above 0.6 and takes the dominant axis; stick down (negative y)
                // maps to dy = 1 because indices grow downward.
                if (Time.unscaledTime >= _repeatAt && stick.magnitude > 0.6f)
                {
                    if (Mathf.Abs(stick.y) > Mathf.Abs(stick.x)) dy = stick.y < 0 ? 1 : -1; else dx = stick.x > 0 ? 1 : -1;
                    _repeatAt = Time.unscaledTime + 0.25f;
                }
                if (gp.buttonSouth.wasPressedThisFrame) pick = true;
                if (gp.buttonEast.wasPressedThisFrame) back = true;
            }

            if (back) { Sfx.Play("back"); OnBack?.Invoke(); return; }

            int step = 0;
            // Vertical wins when both axes are set in the same frame, and left/right does nothing
            // in a single-column vertical list.
            if (dy != 0) step = dy * Columns;
            else if (dx != 0) { if (Horizontal || Columns > 1) step = dx; }
            if (step != 0)
            {
                // At most Items.Count tries, so a list with no usable button cannot loop forever.
                // The double modulo handles negative steps, since C# % keeps the dividend's sign:
                // count 5, index 0, step -1 gives ((-1 % 5) + 5) % 5 = 4.
                for (int guard = 0; guard < Items.Count; guard++)
                {
                    _index = ((_index + step) % Items.Count + Items.Count) % Items.Count;
                    var b = Items[_index];
                    if (b != null && b.gameObject.activeInHierarchy && b.interactable) break;
                }
                Focus();
            }
            if (pick)
            {
                // pick the actually-selected button if valid, else the current index
                var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                var b = sel != null ? sel.GetComponent<Button>() : null;
                // Falls back to _index when nothing is selected or the selection is not one of
                // these items.
                if (b == null || !Items.Contains(b)) b = Items[Mathf.Clamp(_index, 0, Items.Count - 1)];
                if (b != null && b.interactable && b.gameObject.activeInHierarchy) { Sfx.Play("click"); b.onClick.Invoke(); }
            }
        }
    }
}
