// Stand-in for the Unity engine (UnityEngine.InputSystem): one keyboard, mouse and gamepad whose controls the host presses.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue>
    {
        public abstract TValue ReadValue();
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public sealed class Mouse : Pointer
    {
        /// <summary>
        /// Always a device in this stub, unlike Unity, where Mouse.current, Keyboard.current and
        /// Gamepad.current are null while no such device is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl enterKey { get; } = new KeyControl();
        public KeyControl numpadEnterKey { get; } = new KeyControl();
        public KeyControl tabKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
    }

    public sealed class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        public DpadControl dpad { get; } = new DpadControl();
        public Vector2Control leftStick { get; } = new Vector2Control();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // Host side: Press/Release/Tap change the held state; each frame latches it at its start.
    public class ButtonControl : InputControl<float>
    {
        static readonly List<ButtonControl> _all = new List<ButtonControl>();
        bool _held, _down, _tap;

        internal ButtonControl() { _all.Add(this); }

        public bool isPressed { get; private set; }
        // True during exactly the first frame run after Press.
        public bool wasPressedThisFrame { get; private set; }
        /// <summary>
        /// Only 0 or 1 here, whereas Unity reads the actual press amount, so an analog button can
        /// give values in between.
        /// </summary>
        public override float ReadValue() => isPressed ? 1f : 0f;

        public void Press() { if (!_held) _down = true; _held = true; }
        public void Release() { _held = false; _tap = false; }
        // Pressed for the next frame, released automatically after it.
        public void Tap() { Press(); _tap = true; }

        internal static void LatchAll()
        {
            foreach (var b in _all) { b.wasPressedThisFrame = b._down; b.isPressed = b._held || b._down; b._down = false; }
        }

        internal static void EndFrame()
        {
            foreach (var b in _all) if (b._tap) { b._tap = false; b._held = false; }
        }

        internal static void ReleaseAll()
        {
            foreach (var b in _all) b._held = b._down = b._tap = b.isPressed = b.wasPressedThisFrame = false;
            Mouse.current.position.Set(Vector2.zero);
            Gamepad.current.leftStick.Set(Vector2.zero);
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 _value;
        // Host side: sets the value read from now on.
        public void Set(Vector2 value) { _value = value; }
        public override Vector2 ReadValue() => _value;
    }

    // Its value follows its four buttons.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        /// <summary>
        /// A diagonal gives (1, 1) here, of length about 1.41, while Unity normalizes a dpad
        /// diagonal to length one.
        /// </summary>
        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}
