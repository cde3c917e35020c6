// Stands in for the Unity engine: the panel's input feed (pointer, wheel, keys), as helpers for the player and tests.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Delivers input to panels the way the engine does. Points are in panel units (see
    /// RuntimePanelUtils.ScreenToPanel); hit tests use the last layout, so tick once (UiScheduler.Tick or
    /// FrameLoop.Step) after building UI. Events reach only elements on a panel; disabled elements get no
    /// pointer, click or key events (their enabled ancestors still do, with the disabled element as target).
    /// A press focuses the nearest focusable ancestor of what it hits (or blurs the focus when there is none).
    /// </summary>
    public static class UiInput
    {
        /// <summary>Clicks the middle of e without hit-testing: PointerDown, PointerUp, ClickEvent aimed at e
        /// (a Button's clicked runs on that ClickEvent). False, with nothing sent, when e is off a panel or disabled.</summary>
        public static bool Click(VisualElement e)
        {
            var p = e?.elementPanel;
            if (p == null || !e.enabledInHierarchy) return false;
            var b = e.worldBound;
            var at = float.IsNaN(b.x) ? new Vector2(0, 0) : b.center;
            Pointer(new PointerDownEvent(), e, at, 0, PointerType.mouse);
            FocusFrom(p, e);
            Pointer(new PointerUpEvent(), p.Captor(0) ?? e, at, 0, PointerType.mouse);
            p.Capture(0, null);
            if (e.elementPanel != null) Pointer(new ClickEvent(), e, at, 0, PointerType.mouse);
            return true;
        }

        /// <summary>Moves the pointer to point, presses and releases there. False when nothing pickable is under it.</summary>
        public static bool ClickAt(IPanel panel, Vector2 point, int button = 0)
        {
            PointerMove(panel, point);
            var hit = PointerDown(panel, point, button);
            PointerUp(panel, point, button);
            return hit != null;
        }

        /// <summary>Presses at point: PointerDownEvent to the pointer's captor or the picked element, then focus.
        /// Returns the element pressed, or null.</summary>
        public static VisualElement PointerDown(IPanel panel, Vector2 point, int button = 0, string pointerType = PointerType.mouse)
        {
            var p = (Panel)panel;
            int id = Id(pointerType);
            var target = p.Captor(id) ?? p.Pick(point);
            p.pressed[id] = target;
            if (target == null) { p.focusController.Set(null); return null; }
            Pointer(new PointerDownEvent(), target, point, button, pointerType);
            FocusFrom(p, target);
            return target;
        }

        /// <summary>Moves the pointer: PointerEnter/Leave where the hovered chain changes, then PointerMoveEvent
        /// to the captor or the picked element.</summary>
        public static void PointerMove(IPanel panel, Vector2 point, string pointerType = PointerType.mouse)
        {
            var p = (Panel)panel;
            var over = p.Pick(point);
            if (over != p.hovered)
            {
                var was = Chain(p.hovered);
                var now = Chain(over);
                p.hovered = over;
                foreach (var e in was) if (!now.Contains(e) && e.elementPanel == p) Pointer(new PointerLeaveEvent(), e, point, 0, pointerType);
                foreach (var e in now) if (!was.Contains(e) && e.elementPanel == p) Pointer(new PointerEnterEvent(), e, point, 0, pointerType);
            }
            var target = p.Captor(Id(pointerType)) ?? over;
            if (target != null) Pointer(new PointerMoveEvent(), target, point, 0, pointerType);
        }

        /// <summary>Releases at point: PointerUpEvent to the captor or the picked element, the capture ends, and a
        /// ClickEvent goes to the pressed element when the release is over it (or over one of its descendants).</summary>
        public static void PointerUp(IPanel panel, Vector2 point, int button = 0, string pointerType = PointerType.mouse)
        {
            var p = (Panel)panel;
            int id = Id(pointerType);
            var over = p.Pick(point);
            var target = p.Captor(id) ?? over;
            if (target != null) Pointer(new PointerUpEvent(), target, point, button, pointerType);
            p.Capture(id, null);
            if (p.pressed.Remove(id, out var down) && down != null && over != null && (over == down || down.Contains(over)) && down.elementPanel == p)
                Pointer(new ClickEvent(), down, point, button, pointerType);
        }

        /// <summary>Turns the wheel over point (delta in steps, positive y = down); scroll views under it scroll.
        /// False when nothing pickable is there.</summary>
        public static bool Wheel(IPanel panel, Vector2 point, Vector2 delta, bool shift = false)
        {
            var target = panel.Pick(point);
            if (target == null) return false;
            var e = new WheelEvent { delta = new Vector3(delta.x, delta.y, 0), shiftKey = shift };
            Pointer(e, target, point, 0, PointerType.mouse);
            return true;
        }

        /// <summary>A key press to the focused element (the panel root when none). A TextField with focus takes
        /// printable characters, and '\b' or KeyCode.Backspace deletes.</summary>
        public static void KeyDown(IPanel panel, KeyCode key, char character = '\0')
        {
            var target = panel.focusController.focusedElement ?? panel.visualTree;
            Dispatcher.Send(new KeyDownEvent { keyCode = key, character = character }, target);
        }

        /// <summary>Focuses f and types text one KeyDown per character ('\n' is Return, '\b' Backspace).</summary>
        public static void Type(TextField f, string text)
        {
            var p = f.elementPanel;
            if (p == null) return;
            f.Focus();
            foreach (var c in text)
                KeyDown(p, c == '\n' ? KeyCode.Return : c == '\b' ? KeyCode.Backspace : KeyCode.None, c);
        }

        static int Id(string pointerType) => pointerType == PointerType.mouse ? 0 : 1;

        static void Pointer<T>(T e, VisualElement target, Vector2 at, int button, string pointerType) where T : PointerEventBase<T>, new()
        {
            e.position = new Vector3(at.x, at.y, 0);
            e.button = button;
            e.pointerType = pointerType;
            e.pointerId = Id(pointerType);
            Dispatcher.Send(e, target);
        }

        static List<VisualElement> Chain(VisualElement e)
        {
            var l = new List<VisualElement>();
            for (; e != null; e = e.parent) l.Add(e);
            return l;
        }

        static void FocusFrom(Panel p, VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.focusable && e.enabledInHierarchy) { e.Focus(); return; }
            p.focusController.Set(null);
        }
    }
}
