using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace NewLabyrinth
{
    /// <summary>
    /// Keeps keyboard navigation alive on a menu.
    /// The mouse selects a button without pressing it, which leaves the arrow keys nothing to work
    /// from - and some panels (the lobby list, a stepper) never take selection at all. This remembers
    /// the last button in use, and when the arrows are pressed with nothing selected it picks that
    /// back up: or <see cref="Fallback"/> on a new page.
    /// </summary>
    public class MenuFocus : MonoBehaviour
    {
        /// <summary>First button for a freshly opened page; null leaves the event system alone.</summary>
        public static GameObject Fallback;

        private GameObject last;

        static bool Usable(GameObject go)
        {
            // A selected object counts only while active and, if it is a Selectable, interactable;
            // objects without one are accepted.
            return go != null && go.activeInHierarchy &&
                   (!go.TryGetComponent<Selectable>(out Selectable s) || s.IsInteractable());
        }

        void Update()
        {
            EventSystem system = EventSystem.current;
            if (system == null) { return; }

            GameObject selected = system.currentSelectedGameObject;
            if (Usable(selected))
            {
                // Any usable selection is remembered, so focus returns to the last button touched
                // rather than the page's first.
                last = selected;
                return;
            }

            // Selection is only restored on a direction press, so clicks in empty space leave
            // nothing selected.
            if (!DirectionPressed()) { return; }
            // The remembered button wins over Fallback; both may be gone after a page change, and
            // then nothing is selected.
            GameObject takeover = Usable(last) ? last : (Usable(Fallback) ? Fallback : null);
            if (takeover != null) { system.SetSelectedGameObject(takeover); }
        }

        /// <summary>An arrow or D-pad press - so plain typing and clicking don't steal selection.</summary>
        static bool DirectionPressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null &&
                (keyboard.upArrowKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame ||
                 keyboard.leftArrowKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame ||
                 keyboard.wKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame ||
                 keyboard.tabKey.wasPressedThisFrame))
            {
                return true;
            }

            Gamepad pad = Gamepad.current;
            // Only vertical stick and D-pad moves count, since the menus are vertical columns.
            return pad != null && (pad.dpad.up.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame ||
                                   pad.leftStick.up.wasPressedThisFrame || pad.leftStick.down.wasPressedThisFrame);
        }
    }
}
