// Stands in for the Unity engine's input: the Input System (Mouse, Keyboard, enhanced touch),
// fed by the host program or tests through the Set…/Add… methods and latched once per frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool live, pressedSince, releasedSince;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        // A press and a release between two frames show up together in the next frame.
        internal void Set(bool down)
        {
            if (down && !live) pressedSince = true;
            if (!down && live) releasedSince = true;
            live = down;
        }

        internal void Begin()
        {
            isPressed = live;
            wasPressedThisFrame = pressedSince;
            wasReleasedThisFrame = releasedSince;
            pressedSince = releasedSince = false;
        }

        internal void End() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 51, RightShift = 52, LeftCtrl = 55, RightCtrl = 56,
        LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64,
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    /// <summary>Called by FrameLoop.Step at the start and end of each frame.</summary>
    public static class InputFrame
    {
        internal static readonly object Gate = new();

        public static void Begin()
        {
            lock (Gate)
            {
                Mouse.current.Begin();
                Keyboard.current.Begin();
                Touch.Begin();
            }
        }

        public static void End()
        {
            lock (Gate)
            {
                Mouse.current.End();
                Keyboard.current.End();
            }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new();

        public Vector2Control position { get; } = new();
        public Vector2Control delta { get; } = new();
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();

        Vector2 livePosition, movedSince, scrolledSince;

        /// <summary>Moves the pointer (screen pixels, origin bottom-left); the move adds to next frame's delta.</summary>
        public void SetPosition(Vector2 at)
        {
            lock (InputFrame.Gate)
            {
                movedSince += at - livePosition;
                livePosition = at;
            }
        }

        /// <summary>Presses or releases a button: 0 = left, 1 = right.</summary>
        public void SetButton(int button, bool down)
        {
            lock (InputFrame.Gate) (button == 0 ? leftButton : rightButton).Set(down);
        }

        /// <summary>Turns the wheel; one notch is (0, 120) on desktop.</summary>
        public void AddScroll(Vector2 amount)
        {
            lock (InputFrame.Gate) scrolledSince += amount;
        }

        internal void Begin()
        {
            position.value = livePosition;
            delta.value = movedSince;
            scroll.value = scrolledSince;
            movedSince = scrolledSince = Vector2.zero;
            leftButton.Begin();
            rightButton.Begin();
        }

        internal void End()
        {
            delta.value = scroll.value = Vector2.zero;
            leftButton.End();
            rightButton.End();
        }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new();

        readonly Dictionary<Key, KeyControl> keys = new();
        readonly HashSet<Key> held = new();

        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        /// <summary>Either Ctrl key.</summary>
        public ButtonControl ctrlKey { get; } = new();
        /// <summary>Either Shift key.</summary>
        public ButtonControl shiftKey { get; } = new();

        public KeyControl this[Key key]
        {
            get { lock (InputFrame.Gate) return keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl(); }
        }

        /// <summary>Presses or releases a key.</summary>
        public void SetKey(Key key, bool down)
        {
            lock (InputFrame.Gate)
            {
                this[key].Set(down);
                if (down) held.Add(key); else held.Remove(key);
                ctrlKey.Set(held.Contains(Key.LeftCtrl) || held.Contains(Key.RightCtrl));
                shiftKey.Set(held.Contains(Key.LeftShift) || held.Contains(Key.RightShift));
            }
        }

        internal void Begin()
        {
            foreach (var k in keys.Values) k.Begin();
            ctrlKey.Begin();
            shiftKey.Begin();
        }

        internal void End()
        {
            foreach (var k in keys.Values) k.End();
            ctrlKey.End();
            shiftKey.End();
        }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        // Touches are always tracked here; enabling and disabling only have to exist.
        public static void Enable() { }
        public static void Disable() { }
    }

    public readonly struct Touch
    {
        public Vector2 screenPosition { get; }
        public Vector2 delta { get; }
        public TouchPhase phase { get; }

        Touch(Vector2 at, Vector2 moved, TouchPhase phase)
        {
            screenPosition = at;
            delta = moved;
            this.phase = phase;
        }

        sealed class Finger
        {
            public int Id;
            public Vector2 Live, Shown;
            public bool Down, Begins;
        }

        static readonly List<Finger> fingers = new();
        static Touch[] active = System.Array.Empty<Touch>();

        /// <summary>Touches of this frame: began, moved, stationary, and those lifted since the last frame.</summary>
        public static IReadOnlyList<Touch> activeTouches => active;

        /// <summary>
        /// Puts finger <paramref name="finger"/> down at, moves it to, or lifts it from a screen point
        /// (pixels, origin bottom-left). Phases follow at the next frame: Began, then Moved or
        /// Stationary, then Ended once.
        /// </summary>
        public static void SetFinger(int finger, Vector2 at, bool down)
        {
            lock (InputFrame.Gate)
            {
                var f = fingers.Find(x => x.Id == finger);
                if (f == null)
                {
                    if (!down) return;
                    fingers.Add(f = new Finger { Id = finger, Begins = true });
                }
                f.Live = at;
                f.Down = down;
            }
        }

        internal static void Begin()
        {
            var now = new List<Touch>();
            foreach (var f in fingers.ToArray())
            {
                if (f.Begins)
                {
                    // A finger tapped and lifted between frames still begins now and ends next frame.
                    f.Begins = false;
                    f.Shown = f.Live;
                    now.Add(new Touch(f.Live, Vector2.zero, TouchPhase.Began));
                    continue;
                }
                var moved = f.Live - f.Shown;
                f.Shown = f.Live;
                if (!f.Down)
                {
                    fingers.Remove(f);
                    now.Add(new Touch(f.Live, moved, TouchPhase.Ended));
                }
                else now.Add(new Touch(f.Live, moved, moved == Vector2.zero ? TouchPhase.Stationary : TouchPhase.Moved));
            }
            active = now.ToArray();
        }
    }
}
