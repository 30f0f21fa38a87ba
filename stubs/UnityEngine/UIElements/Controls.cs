// Stand-in for UI Toolkit's controls (UnityEngine.UIElements.TextElement, Label, Button, Image,
// BaseField, Toggle, Slider, SliderInt, TextField, DropdownField, ScrollView, ListView): each builds
// the child elements and USS classes the plugin queries, keeps its value, raises ChangeEvent when
// the value changes (SetValueWithoutNotify does not), and reacts to input as the engine's controls
// do: a click runs a button, flips a toggle and opens a dropdown's menu, a press and drag on a
// slider moves it. Text fields keep the value they are given; typing is not simulated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum SliderDirection { Horizontal, Vertical }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SelectionType { None, Single, Multiple }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";
        private string textValue = string.Empty;

        public TextElement() => AddToClassList(ussClassName);

        public virtual string text
        {
            get => textValue;
            set
            {
                if (textValue == (value ?? string.Empty)) return;
                textValue = value ?? string.Empty;
                MarkLayoutDirty();
                MarkDirtyRepaint();
            }
        }

        public bool enableRichText { get; set; } = true;

        /// <summary>The size the text takes at this element's font size (see Layout.cs for how text is measured).</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            Vector2 size = LayoutEngine.MeasureText(textToMeasure, LayoutEngine.FontSize(this), widthMode == MeasureMode.Undefined ? float.NaN : width);
            if (widthMode == MeasureMode.Exactly) size.x = width;
            else if (widthMode == MeasureMode.AtMost) size.x = Math.Min(size.x, width);
            if (heightMode == MeasureMode.Exactly) size.y = height;
            else if (heightMode == MeasureMode.AtMost) size.y = Math.Min(size.y, height);
            return size;
        }
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";

        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            AddToClassList(ussClassName);
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";

        public Button() : this(null) { }

        /// <summary>A click (ClickEvent) or a submit (NavigationSubmitEvent) on the button or inside it runs clicked.</summary>
        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
            RegisterCallback<ClickEvent>(evt => Press(evt));
            RegisterCallback<NavigationSubmitEvent>(evt => Press(evt));
        }

        public event Action clicked;

        private void Press(EventBase evt)
        {
            if (!evt.isDefaultPrevented) clicked?.Invoke();
        }
    }

    /// <summary>The arrow buttons at the ends of a scroller.</summary>
    public class RepeatButton : TextElement
    {
        /// <summary>
        /// This stub's constructor takes no action and the button does nothing when pressed.
        /// Unity's RepeatButton takes an action, a delay and an interval, and runs that action
        /// again and again while it is held.
        /// </summary>
        public RepeatButton() => focusable = false;
    }

    public class Image : VisualElement
    {
        private Texture texture;

        public Texture image
        {
            get => texture;
            set
            {
                texture = value;
                MarkLayoutDirty();
                MarkDirtyRepaint();
            }
        }

        public Color tintColor { get; set; } = Color.white;
    }

    /// <summary>A label element and an input element; value changes raise ChangeEvent.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        private string labelText;
        private TValueType fieldValue;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label();
            labelElement.AddToClassList(labelUssClassName);
            this.visualInput = visualInput;
            visualInput.AddToClassList(inputUssClassName);
            hierarchy.Add(visualInput);
            this.label = label;
        }

        public Label labelElement { get; }

        internal VisualElement visualInput { get; }

        /// <summary>An empty label takes the label element out of the field.</summary>
        public string label
        {
            get => labelText;
            set
            {
                labelText = value;
                labelElement.text = value;
                if (string.IsNullOrEmpty(value)) labelElement.RemoveFromHierarchy();
                else if (labelElement.hierarchy.parent != this) hierarchy.Insert(0, labelElement);
            }
        }

        protected TValueType rawValue
        {
            get => fieldValue;
            set => fieldValue = value;
        }

        public virtual TValueType value
        {
            get => fieldValue;
            set
            {
                TValueType newValue = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(fieldValue, newValue)) return;
                TValueType previous = fieldValue;
                SetValueWithoutNotify(newValue);
                // The ChangeEvent is sent here without checking whether the field is on a panel.
                // Unity's BaseField sends it only when the field has a panel. A detached field
                // only stores the new value silently.
                using (ChangeEvent<TValueType> evt = ChangeEvent<TValueType>.GetPooled(previous, fieldValue))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            fieldValue = Coerce(newValue);
            ShowValue();
            MarkDirtyRepaint();
        }

        /// <summary>The value the field can hold that is nearest to the one given.</summary>
        internal virtual TValueType Coerce(TValueType candidate) => candidate;

        /// <summary>Shows the value in the field's own elements.</summary>
        internal virtual void ShowValue() { }
    }

    public class Toggle : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-toggle";
        public new static readonly string inputUssClassName = ussClassName + "__input";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";
        public static readonly string textUssClassName = ussClassName + "__text";
        private Label textElement;

        public Toggle() : this(null) { }

        /// <summary>A click or a submit on the toggle flips its value.</summary>
        public Toggle(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            var checkmark = new VisualElement();
            checkmark.AddToClassList(checkmarkUssClassName);
            visualInput.Add(checkmark);
            RegisterCallback<ClickEvent>(evt => Flip(evt));
            RegisterCallback<NavigationSubmitEvent>(evt => Flip(evt));
        }

        /// <summary>The text beside the checkmark, in a label made on first use.</summary>
        public string text
        {
            get => textElement?.text;
            set
            {
                if (textElement is null)
                {
                    textElement = new Label();
                    textElement.AddToClassList(textUssClassName);
                    visualInput.Add(textElement);
                }
                textElement.text = value;
            }
        }

        private void Flip(EventBase evt)
        {
            if (!evt.isDefaultPrevented) value = !value;
        }
    }

    /// <summary>
    /// A value between lowValue and highValue, shown by a dragger on a tracker in a drag container.
    /// A primary press on the slider captures the pointer on the drag container and moves the value
    /// to the pointer; moves while captured follow it; the release lets the capture go.
    /// </summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-slider";
        public static readonly string dragContainerUssClassName = ussClassName + "__drag-container";
        public static readonly string trackerUssClassName = ussClassName + "__tracker";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";
        private TValueType low, high;
        private readonly VisualElement dragContainer;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize)
            : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            low = start;
            high = end;
            this.direction = direction;
            this.pageSize = pageSize;
            dragContainer = new VisualElement();
            dragContainer.AddToClassList(dragContainerUssClassName);
            var tracker = new VisualElement();
            tracker.AddToClassList(trackerUssClassName);
            var dragger = new VisualElement();
            dragger.AddToClassList(draggerUssClassName);
            dragContainer.Add(tracker);
            dragContainer.Add(dragger);
            visualInput.Add(dragContainer);
            RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.LeftMouse) return;
                dragContainer.CapturePointer(evt.pointerId);
                MoveTo(evt.position);
            });
            RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (dragContainer.HasPointerCapture(evt.pointerId)) MoveTo(evt.position);
            });
            RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!dragContainer.HasPointerCapture(evt.pointerId)) return;
                MoveTo(evt.position);
                dragContainer.ReleasePointer(evt.pointerId);
            });
        }

        public TValueType lowValue
        {
            get => low;
            set
            {
                low = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public TValueType highValue
        {
            get => high;
            set
            {
                high = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public SliderDirection direction { get; set; }

        /// <summary>
        /// This value is stored and nothing else. A press always moves the value to the pointer.
        /// Unity uses a nonzero pageSize differently: a press on the tracker that misses the
        /// dragger moves the value one page toward the pointer.
        /// </summary>
        public float pageSize { get; set; }

        /// <summary>
        /// This flag is only stored; setting it adds no element. In Unity, setting showInputField
        /// to true adds an editable number field next to the slider that stays in step with the
        /// value.
        /// </summary>
        public bool showInputField { get; set; }

        internal override TValueType Coerce(TValueType candidate)
        {
            TValueType min = low.CompareTo(high) <= 0 ? low : high, max = low.CompareTo(high) <= 0 ? high : low;
            if (candidate.CompareTo(min) < 0) return min;
            return candidate.CompareTo(max) > 0 ? max : candidate;
        }

        /// <summary>The value at a fraction of the way from lowValue to highValue.</summary>
        internal abstract TValueType Interpolate(float fraction);

        private void MoveTo(Vector2 panelPosition)
        {
            Rect track = dragContainer.worldBound;
            float length = direction == SliderDirection.Horizontal ? track.width : track.height;
            if (float.IsNaN(length) || length <= 0f) return;
            float offset = direction == SliderDirection.Horizontal ? panelPosition.x - track.x : track.yMax - panelPosition.y;
            value = Interpolate(Mathf.Clamp01(offset / length));
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { }

        internal override float Interpolate(float fraction) => Mathf.Lerp(lowValue, highValue, fraction);
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null) { }

        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { }

        internal override int Interpolate(float fraction) => (int)Math.Round(lowValue + (highValue - lowValue) * (double)fraction);
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        private sealed class Edition : ITextEdition
        {
            /// <summary>
            /// The placeholder is only stored and never shown in the text element. Unity draws the
            /// placeholder text inside the field while the field's text is empty.
            /// </summary>
            public string placeholder { get; set; }
        }

        public new static readonly string ussClassName = "unity-base-text-field";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        /// <summary>Focus goes to the input element, which holds the text element.</summary>
        protected TextInputBaseField(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            delegatesFocus = true;
            visualInput.AddToClassList(inputUssClassName);
            visualInput.focusable = true;
            textElement = new TextElement();
            visualInput.Add(textElement);
        }

        internal TextElement textElement { get; }

        public ITextEdition textEdition { get; } = new Edition();

        public bool isDelayed { get; set; }

        public string text => textElement.text;
    }

    public class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            rawValue = string.Empty;
        }

        internal override string Coerce(string candidate) => candidate ?? string.Empty;

        internal override void ShowValue() => textElement.text = value;
    }

    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-popup-field";
        public static readonly string textUssClassName = ussClassName + "__text";
        public static readonly string arrowUssClassName = ussClassName + "__arrow";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        internal BasePopupField(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            textElement = new TextElement();
            textElement.AddToClassList(textUssClassName);
            visualInput.Add(textElement);
            var arrow = new VisualElement();
            arrow.AddToClassList(arrowUssClassName);
            visualInput.Add(arrow);
        }

        internal TextElement textElement { get; }
    }

    public class PopupField<T> : BasePopupField<T, T>
    {
        public new static readonly string ussClassName = "unity-popup-field";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        /// <summary>
        /// This constructor is internal and takes only a label. Unity's PopupField has public
        /// constructors, and they also take the choices and a default value or index.
        /// </summary>
        internal PopupField(string label) : base(label)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
        }
    }

    /// <summary>
    /// A choice from a list: index follows value. A click or a submit opens a GenericDropdownMenu on
    /// the panel with one item per choice; a click on an item sets the value and closes the menu.
    /// </summary>
    public class DropdownField : PopupField<string>
    {
        private List<string> choiceList = new List<string>();

        public DropdownField() : this(null) { }

        public DropdownField(string label) : base(label)
        {
            RegisterCallback<ClickEvent>(evt => Open(evt));
            RegisterCallback<NavigationSubmitEvent>(evt => Open(evt));
        }

        public DropdownField(string label, List<string> choices, int defaultIndex,
            Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(label)
        {
            this.formatSelectedValueCallback = formatSelectedValueCallback;
            this.formatListItemCallback = formatListItemCallback;
            this.choices = choices;
            if (defaultIndex >= 0 && defaultIndex < choiceList.Count) SetValueWithoutNotify(choiceList[defaultIndex]);
        }

        public List<string> choices
        {
            get => choiceList;
            set
            {
                choiceList = value ?? throw new ArgumentNullException(nameof(value));
                ShowValue();
            }
        }

        public Func<string, string> formatSelectedValueCallback { get; set; }

        public Func<string, string> formatListItemCallback { get; set; }

        /// <summary>The value's place in choices, or -1; setting an index outside choices clears the value.</summary>
        public int index
        {
            get => value is null ? -1 : choiceList.IndexOf(value);
            set => this.value = value >= 0 && value < choiceList.Count ? choiceList[value] : null;
        }

        internal override void ShowValue() =>
            textElement.text = formatSelectedValueCallback is null ? value : formatSelectedValueCallback(value);

        private void Open(EventBase evt)
        {
            if (evt.isDefaultPrevented || panel is null) return;
            GenericDropdownMenu.Show(this, choiceList.Select(c => formatListItemCallback is null ? c : formatListItemCallback(c)).ToList(),
                chosen => value = choiceList[chosen]);
        }
    }

    /// <summary>
    /// The menu a dropdown opens: a layer over the whole panel holding an outer container, a scroll
    /// view and one item per choice. A press on the layer outside the container closes it.
    /// </summary>
    public class GenericDropdownMenu
    {
        public static readonly string ussClassName = "unity-base-dropdown";
        public static readonly string itemUssClassName = ussClassName + "__item";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string containerInnerUssClassName = ussClassName + "__container-inner";
        public static readonly string containerOuterUssClassName = ussClassName + "__container-outer";

        /// <summary>
        /// The menu is built in one internal call from strings and an index callback. Unity's
        /// GenericDropdownMenu is an instance: items are added with AddItem, and then DropDown
        /// opens it at a rect. Unity's menu also handles keyboard navigation and Escape, and this
        /// one does not.
        /// </summary>
        internal static void Show(VisualElement anchor, List<string> items, Action<int> chosen)
        {
            VisualElement tree = anchor.panel.visualTree;
            tree.Query(null, ussClassName).ForEach(open => open.RemoveFromHierarchy());
            var layer = new VisualElement { fillsParent = true };
            layer.AddToClassList(ussClassName);
            var outer = new VisualElement();
            outer.AddToClassList(containerOuterUssClassName);
            Rect bound = anchor.worldBound;
            if (!float.IsNaN(bound.width))
            {
                outer.style.position = Position.Absolute;
                outer.style.left = bound.x;
                outer.style.top = bound.yMax;
                outer.style.width = bound.width;
            }
            var inner = new ScrollView();
            inner.AddToClassList(containerInnerUssClassName);
            for (int i = 0; i < items.Count; i++)
            {
                int choice = i;
                var item = new VisualElement { focusable = true };
                item.AddToClassList(itemUssClassName);
                var label = new Label(items[i]);
                label.AddToClassList(labelUssClassName);
                item.Add(label);
                item.RegisterCallback<ClickEvent>(_ =>
                {
                    layer.RemoveFromHierarchy();
                    chosen(choice);
                });
                inner.Add(item);
            }
            outer.Add(inner);
            layer.Add(outer);
            layer.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target == layer) layer.RemoveFromHierarchy();
            });
            tree.Add(layer);
        }
    }

    public class Scroller : VisualElement
    {
        /// <summary>
        /// This constructor is internal and fixes the slider's range at 0 to 0. Nothing here
        /// connects the slider or the buttons to a scroll view's offset. Unity's public Scroller
        /// constructor takes the range and a value-changed callback, and its arrow buttons step the
        /// value while held.
        /// </summary>
        internal Scroller(SliderDirection direction)
        {
            slider = new Slider(null, 0f, 0f, direction);
            lowButton = new RepeatButton();
            highButton = new RepeatButton();
            hierarchy.Add(lowButton);
            hierarchy.Add(slider);
            hierarchy.Add(highButton);
        }

        public Slider slider { get; }
        public RepeatButton lowButton { get; }
        public RepeatButton highButton { get; }
    }

    /// <summary>
    /// Its children go to a content container inside a viewport; the content is laid out past the
    /// viewport along the scrolled axes and shifted by scrollOffset, which stays within the content.
    /// </summary>
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        private readonly VisualElement content;
        private Vector2 offset;
        private Vector2 maxOffset = new Vector2(float.PositiveInfinity, float.PositiveInfinity);

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        /// <summary>
        /// No wheel, drag or scroller handler is registered, so this view scrolls only when code
        /// sets scrollOffset. Unity's ScrollView also scrolls on the mouse wheel and through its
        /// scrollers. The scroller visibility properties below are stored only: both scrollers are
        /// always in the hierarchy.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            mode = scrollViewMode;
            var contentAndVerticalScroller = new VisualElement();
            contentViewport = new VisualElement { scrollView = this };
            content = new VisualElement();
            contentViewport.hierarchy.Add(content);
            verticalScroller = new Scroller(SliderDirection.Vertical);
            horizontalScroller = new Scroller(SliderDirection.Horizontal);
            contentAndVerticalScroller.hierarchy.Add(contentViewport);
            contentAndVerticalScroller.hierarchy.Add(verticalScroller);
            hierarchy.Add(contentAndVerticalScroller);
            hierarchy.Add(horizontalScroller);
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => offset;
            set
            {
                offset = new Vector2(Mathf.Clamp(value.x, 0f, maxOffset.x), Mathf.Clamp(value.y, 0f, maxOffset.y));
                MarkLayoutDirty();
            }
        }

        /// <summary>Called by the layout with how far the content reaches past the viewport.</summary>
        internal void ClampOffset(Vector2 reach)
        {
            maxOffset = Vector2.Max(Vector2.zero, reach);
            offset = new Vector2(Mathf.Clamp(offset.x, 0f, maxOffset.x), Mathf.Clamp(offset.y, 0f, maxOffset.y));
        }
    }

    /// <summary>
    /// One row per item of itemsSource inside a scroll view: rows come from makeItem and are bound
    /// with bindItem and unbound with unbindItem. Rows are reused across refreshes, not virtualised.
    /// Unless selectionType is None, a click on a row selects its item and raises selectionChanged.
    /// </summary>
    public class ListView : VisualElement
    {
        private readonly ScrollView scroll = new ScrollView();
        private readonly List<VisualElement> rows = new List<VisualElement>();
        private int boundRows;
        private VisualElement noneElement;
        private IList source;
        private Func<VisualElement> make;
        private Action<VisualElement, int> bind;
        private Func<VisualElement> makeNone;
        private readonly List<int> selection = new List<int>();

        public ListView()
        {
            focusable = true;
            hierarchy.Add(scroll);
        }

        public IList itemsSource
        {
            get => source;
            set
            {
                source = value;
                RefreshItems();
            }
        }

        public Func<VisualElement> makeItem
        {
            get => make;
            set
            {
                make = value;
                Rebuild();
            }
        }

        public Action<VisualElement, int> bindItem
        {
            get => bind;
            set
            {
                bind = value;
                RefreshItems();
            }
        }

        public Action<VisualElement, int> unbindItem { get; set; }

        public Func<VisualElement> makeNoneElement
        {
            get => makeNone;
            set
            {
                makeNone = value;
                noneElement?.RemoveFromHierarchy();
                noneElement = null;
                RefreshItems();
            }
        }

        public float fixedItemHeight { get; set; } = 22f;

        public SelectionType selectionType { get; set; } = SelectionType.Single;

        /// <summary>Unbinds the rows, makes or drops rows to match the item count and binds each to its item.</summary>
        public void RefreshItems()
        {
            for (int i = 0; i < boundRows; i++) unbindItem?.Invoke(rows[i], i);
            boundRows = 0;
            int count = make is null || source is null ? 0 : source.Count;
            while (rows.Count < count)
            {
                VisualElement row = make();
                rows.Add(row);
                scroll.Add(row);
                row.RegisterCallback<ClickEvent>(evt =>
                {
                    int clicked = rows.IndexOf(row);
                    // A click always makes the clicked row the only selection, even when
                    // selectionType is Multiple. In Unity's ListView, with Multiple, Ctrl or Shift
                    // plus a click adds a row or a range to the selection.
                    if (selectionType != SelectionType.None && clicked >= 0 && !evt.isDefaultPrevented) selectedIndex = clicked;
                });
            }
            while (rows.Count > count)
            {
                rows[rows.Count - 1].RemoveFromHierarchy();
                rows.RemoveAt(rows.Count - 1);
            }
            selection.RemoveAll(i => i >= count);
            if (bind != null)
            {
                for (int i = 0; i < count; i++) bind(rows[i], i);
                boundRows = count;
            }
            if (count == 0 && makeNone != null)
            {
                noneElement ??= makeNone();
                if (noneElement != null && noneElement.hierarchy.parent == null) scroll.Add(noneElement);
            }
            else noneElement?.RemoveFromHierarchy();
        }

        public event Action<IEnumerable<object>> selectionChanged;

        /// <summary>The first selected index, or -1; setting it selects that one item (-1 clears).</summary>
        public int selectedIndex
        {
            get => selection.Count == 0 ? -1 : selection[0];
            set
            {
                if (selection.Count == 1 && selection[0] == value || selection.Count == 0 && value < 0) return;
                SetSelectionWithoutNotify(value < 0 ? Array.Empty<int>() : new[] { value });
                selectionChanged?.Invoke(selection.Select(i => source[i]).ToList());
            }
        }

        public void SetSelectionWithoutNotify(IEnumerable<int> indices)
        {
            selection.Clear();
            int count = source?.Count ?? 0;
            foreach (int index in indices)
                if (index >= 0 && index < count && !selection.Contains(index)) selection.Add(index);
        }

        /// <summary>Drops every row and makes them again.</summary>
        public void Rebuild()
        {
            for (int i = 0; i < boundRows; i++) unbindItem?.Invoke(rows[i], i);
            boundRows = 0;
            foreach (VisualElement row in rows) row.RemoveFromHierarchy();
            rows.Clear();
            RefreshItems();
        }

        /// <summary>Scrolls so the item's row is at the top; -1 scrolls to the end.</summary>
        public void ScrollToItem(int index)
        {
            // This always puts the row at the top. For example, with the default height of 22,
            // index 5 sets the offset to 110. Unity scrolls only as far as needed: a row already
            // in view stays where it is, and a row below the viewport is brought up to its bottom
            // edge.
            float y = index < 0 ? float.PositiveInfinity : index * fixedItemHeight;
            scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, y);
        }
    }
}
