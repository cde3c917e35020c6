// Stands in for the Unity engine: UI Toolkit controls (text, buttons, fields, slider, foldout, scroll view).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        string shown = "";
        public virtual string text { get => shown; set => shown = value ?? ""; }
        public bool enableRichText { get; set; } = true;

        // Text is measured from character counts: about 0.55 em per character and 1.3 em per line.
        internal float FontSize => BoxLayout.Len(style.fontSize, null) ?? 14f;
        internal virtual string Measured => text;
        internal float TextWidth()
        {
            int longest = 0;
            foreach (var line in Measured.Split('\n')) longest = Math.Max(longest, line.Length);
            return longest * FontSize * 0.55f;
        }
        internal float TextHeight() => Measured.Split('\n').Length * FontSize * 1.3f;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    /// <summary>clicked runs when a ClickEvent (left button) or a NavigationSubmitEvent reaches the enabled button.</summary>
    public class Button : TextElement
    {
        public event Action clicked;
        /// <summary>
        /// The icon is only stored in this stub, whereas Unity's Button displays iconImage next to
        /// its text.
        /// </summary>
        public Background iconImage { get; set; }

        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        internal override void HandleEvent(EventBase e)
        {
            if (e is ClickEvent { button: 0 } || e is NavigationSubmitEvent) clicked?.Invoke();
        }
    }

    /// <summary>A control holding a value; setting value raises ChangeEvent&lt;T&gt; (on a panel), SetValueWithoutNotify does not.</summary>
    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        T current;

        protected BaseField(string label)
        {
            focusable = true;
            if (label == null) return;
            // The label is added with no USS class in this stub, whereas Unity's BaseField gives
            // its label element the unity-base-field__label class.
            Attach(0, new Label(label));
        }

        public virtual T value
        {
            get => current;
            set
            {
                value = Coerce(value);
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                var old = current;
                SetValueWithoutNotify(value);
                using var e = ChangeEvent<T>.GetPooled(old, value);
                e.target = this;
                SendEvent(e);
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) { current = Coerce(newValue); Shown(); }
        internal virtual T Coerce(T v) => v;
        internal virtual void Shown() { }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    /// <summary>Text input. While focused, a KeyDownEvent with a printable character replaces the selection
    /// (cursorIndex..selectIndex, in code points) with it, '\b' or Backspace deletes; maxLength caps typed text.
    /// Setting value from code puts the caret at the end.</summary>
    public class TextField : BaseField<string>, ITextEdition
    {
        readonly TextElement input = new TextElement { pickingMode = PickingMode.Ignore };
        string hint;
        int caret, anchor;
        bool typing;
        char high;

        public TextField() : this(null) { }
        public TextField(string label) : base(label)
        {
            input.AddToClassList("unity-text-field__input");
            Attach(kids.Count, input);
            SetValueWithoutNotify("");
        }

        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get => hint; set { hint = value; Shown(); } }
        public int cursorIndex => caret;
        public int selectIndex => anchor;
        public void SelectRange(int cursorIndex, int selectionIndex) { caret = Points(cursorIndex); anchor = Points(selectionIndex); }

        // Clamps a code-point index to the text.
        int Points(int i) => Math.Clamp(i, 0, (value ?? "").EnumerateRunes().Count());
        static int Units(string s, int points)
        {
            int i = 0;
            for (; points > 0 && i < s.Length; points--) i += char.IsSurrogatePair(s, i) ? 2 : 1;
            return i;
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            if (!typing) caret = anchor = Points(int.MaxValue);
        }

        internal override void Shown() => input.text = string.IsNullOrEmpty(value) ? hint : value;

        internal override void HandleEvent(EventBase e)
        {
            if (e is not KeyDownEvent k) return;
            string v = value ?? "", add;
            int from = Math.Min(caret, anchor), to = Math.Max(caret, anchor);
            if (k.keyCode == KeyCode.Backspace || k.character == '\b')
            {
                if (from == to && from > 0) from--;
                add = "";
            }
            else if (char.IsHighSurrogate(k.character)) { high = k.character; return; }
            else if (char.IsLowSurrogate(k.character) && high != 0) { add = new string(new[] { high, k.character }); high = '\0'; }
            else if (k.character >= ' ' || (k.character == '\n' && multiline)) add = k.character.ToString();
            else return;
            int a = Units(v, from), b = Units(v, to);
            if (add.Length > 0 && maxLength >= 0 && v.Length - (b - a) + add.Length > maxLength) return;
            typing = true;
            try { value = v.Substring(0, a) + add + v.Substring(b); }
            finally { typing = false; }
            caret = anchor = from + (add.Length > 0 ? 1 : 0);
        }
    }

    /// <summary>A choice among strings; index and value follow each other. Pick with index or value.</summary>
    public class DropdownField : BaseField<string>
    {
        readonly TextElement shownChoice = new TextElement { pickingMode = PickingMode.Ignore };

        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
        /// <summary>
        /// Pressing this field opens no menu in this stub, so a choice changes only through index,
        /// value or SetValueWithoutNotify; Unity's DropdownField shows a menu of the choices when
        /// clicked.
        /// </summary>
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            Attach(kids.Count, shownChoice);
            this.choices = choices ?? new List<string>();
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
        }

        public List<string> choices { get; set; }
        public int index
        {
            get => choices?.IndexOf(value) ?? -1;
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }

        internal override void Shown() => shownChoice.text = value;
    }

    public enum SliderDirection { Horizontal, Vertical }

    /// <summary>An integer slider: value is clamped to [lowValue, highValue]. Pressing it captures the pointer,
    /// dragging sets the value from the pointer position, releasing lets the pointer go.</summary>
    public class SliderInt : BaseField<int>
    {
        /// <summary>
        /// The pageSize argument is ignored in this stub, and pressing anywhere on the slider jumps
        /// straight to that position; Unity uses pageSize to step the value when the track is
        /// clicked.
        /// </summary>
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : base(null)
        {
            lowValue = start;
            highValue = end;
            this.direction = direction;
            var tracker = new VisualElement();
            tracker.AddToClassList("unity-base-slider__tracker");
            tracker.style.height = 16;
            Attach(0, tracker);
            SetValueWithoutNotify(start);
        }

        public int lowValue { get; set; }
        public int highValue { get; set; }
        public SliderDirection direction { get; set; }

        internal override int Coerce(int v) => Math.Clamp(v, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));

        internal override void HandleEvent(EventBase e)
        {
            if (e is PointerDownEvent d) { CapturePointer(d.pointerId); Drag(d.position); }
            else if (e is PointerMoveEvent m && HasPointerCapture(m.pointerId)) Drag(m.position);
            else if (e is PointerUpEvent u && HasPointerCapture(u.pointerId)) ReleasePointer(u.pointerId);
        }

        void Drag(Vector3 at)
        {
            var b = worldBound;
            float share = direction == SliderDirection.Horizontal ? (at.x - b.x) / b.width : (at.y - b.y) / b.height;
            if (float.IsNaN(share) || float.IsInfinity(share)) return;
            value = lowValue + (int)Math.Round(Math.Clamp(share, 0f, 1f) * (highValue - lowValue));
        }
    }

    /// <summary>A header that toggles value when clicked, and content shown only while value is true.</summary>
    public class Foldout : BaseField<bool>
    {
        /// <summary>
        /// The header is a plain Label here, where Unity's Foldout uses a Toggle; a click on it
        /// still flips value, which shows or hides content.
        /// </summary>
        readonly Label header = new Label();
        readonly VisualElement content = new VisualElement();

        public Foldout() : base(null)
        {
            header.AddToClassList("unity-foldout__toggle");
            header.RegisterCallback<ClickEvent>(_ => value = !value);
            content.AddToClassList("unity-foldout__content");
            Attach(0, header);
            Attach(1, content);
            SetValueWithoutNotify(true);
        }

        public string text { get => header.text; set => header.text = value; }
        public override VisualElement contentContainer => content;
        internal override void Shown() => content.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>One scroll axis: value is kept in [0, highValue] (highValue comes from layout).</summary>
    public class Scroller : VisualElement
    {
        float current;
        internal float highValue;
        public event Action<float> valueChanged;
        public float value
        {
            get => current;
            set
            {
                value = Mathf.Clamp(value, 0, Mathf.Max(0, highValue));
                if (value == current) return;
                current = value;
                valueChanged?.Invoke(value);
            }
        }
    }

    /// <summary>A viewport over its content. Layout caps an auto height at the panel's height; scrollOffset is
    /// clamped to the content overflow of the last layout; the wheel scrolls by mouseWheelScrollSize per step.</summary>
    public class ScrollView : VisualElement
    {
        public enum NestedInteractionKind { Default, StopScrolling, ForwardScrolling }

        sealed class Content : VisualElement
        {
            internal ScrollView owner;
            internal override Vector2 Offset() { var o = base.Offset(); return new Vector2(o.x - owner.horizontalScroller.value, o.y - owner.verticalScroller.value); }
        }

        readonly Content content = new Content();

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            content.owner = this;
            content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            contentViewport.Attach(0, content);
            Attach(0, contentViewport);
        }

        internal readonly ScrollViewMode mode;
        public VisualElement contentViewport { get; } = new VisualElement();
        public override VisualElement contentContainer => content;
        public Scroller horizontalScroller { get; } = new Scroller();
        public Scroller verticalScroller { get; } = new Scroller();
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18;
        /// <summary>
        /// HandleEvent below does not read this setting: a view that moved always stops the wheel
        /// event, and one at its end always lets it pass on. Unity chooses this by
        /// nestedInteractionKind.
        /// </summary>
        public NestedInteractionKind nestedInteractionKind { get; set; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set { horizontalScroller.value = value.x; verticalScroller.value = value.y; }
        }

        /// <summary>Scrolls the least needed to bring child (a descendant of the content) into the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) throw new ArgumentException("The element is not in this scroll view.");
            Rect c = child.worldBound, v = contentViewport.worldBound;
            if (float.IsNaN(c.x) || float.IsNaN(v.x)) return;
            var o = scrollOffset;
            o.x += Shift(c.xMin, c.xMax, v.xMin, v.xMax);
            o.y += Shift(c.yMin, c.yMax, v.yMin, v.yMax);
            scrollOffset = o;
        }

        static float Shift(float min, float max, float vMin, float vMax) =>
            min < vMin ? min - vMin : max > vMax ? Mathf.Min(max - vMax, min - vMin) : 0;

        internal override void HandleEvent(EventBase e)
        {
            if (e is not WheelEvent w) return;
            var before = scrollOffset;
            var o = before;
            if (mode == ScrollViewMode.Horizontal) o.x += (w.delta.x != 0 ? w.delta.x : w.delta.y) * mouseWheelScrollSize;
            else { o.y += w.delta.y * mouseWheelScrollSize; o.x += w.delta.x * mouseWheelScrollSize; }
            scrollOffset = o;
            // A view that moved keeps the wheel for itself; one at its end lets outer views scroll.
            if (scrollOffset != before) w.StopPropagation();
        }
    }
}
