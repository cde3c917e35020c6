// Stands in for the engine's player: starts the game (the App object and its UI document), runs frames and
// passes a user's input, one command a line from stdin; prints what the screen shows after each command.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

static class Player
{
    static VisualElement root;
    static IPanel panel => root.panel;

    static void Main(string[] args)
    {
        // The game reads its own options (Environment.GetCommandLineArgs); the player only takes -size WxH.
        int i = Array.IndexOf(args, "-size");
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Split('x') is [var w, var h]) Screen.SetResolution(int.Parse(w), int.Parse(h));
        FrameLoop.Install();
        var go = new GameObject("App");
        go.AddComponent<UIDocument>();
        go.AddComponent<KeelToOrbit.App>();
        root = go.GetComponent<UIDocument>().rootVisualElement;

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string l; (l = Console.ReadLine()) != null;) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        // The first screen: frames until the UI shows something (or 5 s), then a moment more.
        FrameLoop.RunUntil(() => root.childCount > 0, 5000);
        FrameLoop.RunFor(300);
        Console.WriteLine(Show());
        while (!Application.quitRequested && !lines.IsCompleted)
        {
            if (!lines.TryTake(out var line)) { FrameLoop.RunFor(33); continue; }
            line = line.Trim();
            if (line == "") continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            try { Console.WriteLine(Run(line)); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
        if (!Application.quitRequested) Application.Quit();
    }

    // Runs one command; returns what to print.
    static string Run(string line)
    {
        var (cmd, arg) = line.IndexOf(' ') is var s and > 0 ? (line[..s], line[(s + 1)..].Trim()) : (line, "");
        string note = null;
        switch (cmd)
        {
            case "show": return Show();
            case "scene": return Scene();
            case "wait": FrameLoop.RunFor(int.Parse(arg)); return Show();
            case "click":
                var target = arg.StartsWith('#') ? Named(arg[1..]) : Visible().FirstOrDefault(e => Text(e) == arg);
                if (target == null) note = "! nothing visible matches " + arg;
                else if (!UiInput.Click(target)) note = "! " + Describe(target) + " is disabled";
                break;
            case "type":
                var f = arg.StartsWith('#') ? Named(arg[1..].Split(' ')[0]) as TextField : panel.focusController.focusedElement as TextField;
                if (arg.StartsWith('#')) arg = arg.IndexOf(' ') is var t and > 0 ? arg[(t + 1)..] : "";
                if (f == null) note = "! no text field";
                else UiInput.Type(f, arg);
                break;
            case "pick":
                // By #name, or by the value a visible dropdown shows now (the last word is the index).
                var (shown, n) = arg.LastIndexOf(' ') is var sp and > 0 ? (arg[..sp], arg[(sp + 1)..]) : (arg, "");
                if ((Named(shown.TrimStart('#')) as DropdownField ?? Visible().OfType<DropdownField>().FirstOrDefault(x => x.value == shown)) is { } d)
                    d.index = int.Parse(n);
                else note = "! no dropdown " + shown;
                break;
            case "key": note = Press(arg); break;
            case "tap": case "rclick": note = Tap(arg, cmd == "tap" ? 0 : 1); break;
            case "drag": case "rdrag": note = Tap(arg, cmd == "drag" ? 0 : 1, true); break;
            case "wheel": note = Wheel(arg); break;
            default: return "! commands: show, click TEXT|#name, type [#name] TEXT, pick #name|VALUE N, key NAME, tap X Y, rclick X Y, drag X1 Y1 X2 Y2, rdrag X1 Y1 X2 Y2, wheel X Y N, wait MS, scene, quit";
        }
        FrameLoop.RunFor(300);
        return (note != null ? note + "\n" : "") + Show();
    }

    // A key as the engine delivers it: KeyDownEvent(s) to the focused element, and the input system's key
    // pressed for one frame. Return, Escape, Backspace, Up/Down/Left/Right (arrows) or a letter.
    static string Press(string name)
    {
        var n = name.ToLowerInvariant().Replace("arrow", "");
        (KeyCode code, char ch, string inputKey) = n switch
        {
            "return" or "enter" => (KeyCode.Return, '\n', ""),
            "escape" or "esc" => (KeyCode.Escape, '\0', ""),
            "backspace" => (KeyCode.Backspace, '\0', ""),
            "up" => (KeyCode.UpArrow, '\0', "UpArrow"),
            "down" => (KeyCode.DownArrow, '\0', "DownArrow"),
            "left" => ((KeyCode)276, '\0', "LeftArrow"),
            "right" => ((KeyCode)275, '\0', "RightArrow"),
            _ when n.Length == 1 && char.IsLetter(n[0]) => ((KeyCode)n[0], name[0], n.ToUpperInvariant()),
            _ => (KeyCode.None, '\0', "?"),
        };
        if (inputKey == "?") return "! unknown key " + name;
        var focused = panel.focusController.focusedElement;
        UiInput.KeyDown(panel, code);
        if (ch != '\0') UiInput.KeyDown(panel, KeyCode.None, ch);
        // Return on a focused button submits it, as the engine's navigation does.
        if (code == KeyCode.Return && focused is Button b && b.panel != null) b.SendEvent(NavigationSubmitEvent.GetPooled());
        if (!Enum.TryParse<Key>(inputKey, out var k)) return null;
        Keyboard.current.SetKey(k, true);
        FrameLoop.Step();
        Keyboard.current.SetKey(k, false);
        return null;
    }

    // A click at a screen point (pixels, y from the top as the UI counts), or a drag from X1 Y1 to X2 Y2 in
    // five moves, a frame each. As in the engine both the UI and the input system's mouse (y from the bottom)
    // get it; the 3D controls ignore presses over picked UI.
    static string Tap(string arg, int button, bool drag = false)
    {
        var xy = Numbers(arg);
        Vector2 from = new(xy[0], xy[1]), to = drag ? new(xy[2], xy[3]) : from;
        var mouse = Mouse.current;
        var at = Point(from);
        FrameLoop.Step();
        mouse.SetButton(button, true);
        var hit = UiInput.PointerDown(panel, at, button);
        FrameLoop.Step();
        for (int k = 1; drag && k <= 5; k++, FrameLoop.Step()) at = Point(from + (to - from) * (k / 5f));
        mouse.SetButton(button, false);
        UiInput.PointerUp(panel, at, button);
        return Under(hit);
    }

    // N wheel notches at a screen point (up positive), one a frame: a WheelEvent to the UI under it (steps,
    // down positive) and the input system's scroll (120 a notch up).
    static string Wheel(string arg)
    {
        var xy = Numbers(arg);
        var at = Point(new Vector2(xy[0], xy[1]));
        FrameLoop.Step();
        for (int k = 0; k < Math.Abs(xy[2]); k++, FrameLoop.Step())
        {
            UiInput.Wheel(panel, at, new Vector2(0, -Math.Sign(xy[2])));
            Mouse.current.AddScroll(new Vector2(0, 120 * Math.Sign(xy[2])));
        }
        return Under(panel.Pick(at));
    }

    // Moves the pointer to a screen point for the UI and the input system's mouse; returns the panel point.
    static Vector2 Point(Vector2 screen)
    {
        var at = RuntimePanelUtils.ScreenToPanel(panel, screen);
        Mouse.current.SetPosition(new Vector2(screen.x, Screen.height - screen.y));
        UiInput.PointerMove(panel, at);
        return at;
    }

    static float[] Numbers(string arg) => arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    static string Under(VisualElement hit) => hit != null ? "ui: " + Describe(hit) : "ui: nothing there (to the 3D view)";

    static bool Shown(VisualElement e)
    {
        for (; e != null; e = e.parent)
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return false;
        return true;
    }

    // Every visible element on the document's panel in tree order (field internals included).
    static System.Collections.Generic.IEnumerable<VisualElement> Visible() => root.Query<VisualElement>().ToList().Where(Shown);

    static VisualElement Named(string name) => Visible().FirstOrDefault(e => e.name == name);

    static string Text(VisualElement e) => e switch
    {
        TextElement t => t.text,
        Foldout f => f.text,
        _ => null,
    };

    static string Describe(VisualElement e)
    {
        var sb = new StringBuilder(e.GetType().Name);
        if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
        foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
        if (Text(e) is { Length: > 0 } text) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
        if (e is BaseField<string> && e.Q<Label>() is { } l) sb.Append(" label \"").Append(l.text).Append('"');
        object value = e switch
        {
            INotifyValueChanged<string> v => "\"" + v.value + "\"",
            INotifyValueChanged<int> v => v.value,
            INotifyValueChanged<bool> v => v.value,
            _ => null,
        };
        if (value != null) sb.Append(" = ").Append(value);
        if (e is DropdownField d) sb.Append(" of [").Append(string.Join(" | ", d.choices)).Append(']');
        if (!e.enabledSelf) sb.Append(" [disabled]");
        // Where to tap it: the middle of focusable elements, in screen pixels from the top left.
        if (e.focusable && e.worldBound is var r && !float.IsNaN(r.x)) sb.Append(FormattableString.Invariant($" @{r.center.x:0},{r.center.y:0}"));
        return sb.ToString();
    }

    // The visible UI as an indented tree; fields print as one line (their insides are the engine's).
    static string Show()
    {
        var sb = new StringBuilder();
        void Walk(VisualElement e, int depth)
        {
            if (!Shown(e)) return;
            sb.Append(' ', depth * 2).AppendLine(Describe(e));
            if (e is TextField or DropdownField or SliderInt) return;
            foreach (var k in e.Children()) Walk(k, depth + 1);
        }
        Walk(root, 0);
        return sb.ToString().TrimEnd();
    }

    // The active game objects as a tree with world positions and components.
    static string Scene()
    {
        var sb = new StringBuilder();
        void Walk(Transform t, int depth)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var p = t.position;
            var comps = t.GetComponents<Component>().Where(c => c is not Transform).Select(c => c.GetType().Name);
            sb.Append(' ', depth * 2).Append(t.name).Append(FormattableString.Invariant($" ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})"))
                .AppendLine(comps.Any() ? " [" + string.Join(", ", comps) + "]" : "");
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
        }
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID).Where(t => t.parent == null)) Walk(t, 0);
        return sb.ToString().TrimEnd();
    }
}
