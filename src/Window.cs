/*
 * Keeps a stack of modal shades on the app root. Open builds a shade, a window with a title line,
 * a close button and a scrolling body, then pushes the shade and returns the body for the caller
 * to fill. Backdrop clicks, the × button and Close() all detach a shade and drop it from the
 * stack.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// Modal windows (§18.2). Windows stack: the last one opened is the first one
    /// closed. Each window is a close-on-backdrop shade with a title line and a close button.
    /// </summary>
    public static class Window
    {
        private static readonly List<VisualElement> stack = new List<VisualElement>();

        public static ScrollView Open(string title)
        {
            Prune();
            var shade = new VisualElement();
            shade.AddToClassList("kto-shade");
            shade.RegisterCallback<ClickEvent>(e =>
            {
                // Clicks inside the window bubble up with another target, so only clicks on the
                // bare backdrop close it.
                if (e.target == shade) Close(shade);
            });

            var window = new VisualElement();
            window.AddToClassList("kto-window");
            var head = new VisualElement();
            head.AddToClassList("head");
            head.Add(new Label(title) { name = "title" });
            head.Add(new Button(() => Close(shade)) { text = "×" });
            window.Add(head);
            var body = new ScrollView { mouseWheelScrollSize = 80 };
            body.AddToClassList("body");
            window.Add(body);

            shade.Add(window);
            App.I.Root.Add(shade);
            stack.Add(shade);
            return body;
        }

        public static bool IsOpen { get { Prune(); return stack.Count > 0; } }

        /// <summary>Closes the topmost window.</summary>
        public static void Close()
        {
            Prune();
            if (stack.Count > 0) Close(stack[stack.Count - 1]);
        }

        private static void Close(VisualElement shade)
        {
            stack.Remove(shade);
            shade.RemoveFromHierarchy();
        }

        /// <summary>
        /// A shade detached by other code has no panel; pruning first keeps IsOpen and Close() from
        /// counting or targeting it.
        /// </summary>
        private static void Prune() => stack.RemoveAll(s => s.panel == null);
    }
}
