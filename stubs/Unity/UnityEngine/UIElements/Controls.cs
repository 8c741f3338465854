// Stand-in for the UI Toolkit controls (Unity 6): TextElement, Label, Button (clicked runs on a ClickEvent), BaseField<T>
// (value setter sends ChangeEvent<T> when the value changes, SetValueWithoutNotify, label), TextInputBaseField<T>,
// TextField, IntegerField, Toggle, RadioButton, RadioButtonGroup (choices become child RadioButtons; int value, -1 none),
// BaseSlider<T> / Slider / SliderInt (value clamped to the range), DropdownField (choices, index <-> value),
// Image and TemplateContainer. No drawing: the state is what a user would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) clicked?.Invoke(); });
        }
    }

    /// What the UXML loader, the tree dump and the edit helper need from any field, whatever its value type.
    internal interface IValueField
    {
        string label { get; set; }
        string ValueText { get; }
        bool SetValueFromText(string text, bool notify);
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>, IValueField
    {
        T _value;

        protected BaseField(string label) { this.label = label; focusable = true; }
        /// <summary>
        /// The label is only a string here. In Unity, setting it also creates or updates the
        /// field's labelElement, a child Label, which this stub never makes.
        /// </summary>
        public string label { get; set; }

        public virtual T value
        {
            get => _value;
            set
            {
                var next = Coerce(value);
                if (EqualityComparer<T>.Default.Equals(_value, next)) return;
                var e = ChangeEvent<T>.GetPooled(_value, next);
                SetValueWithoutNotify(next);
                SendEvent(e);
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => _value = Coerce(newValue);
        internal virtual T Coerce(T v) => v;

        internal virtual bool TryParse(string text, out T v)
        {
            try { v = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { v = default; return false; }
        }

        internal virtual string ValueText => Convert.ToString(_value, CultureInfo.InvariantCulture);
        string IValueField.ValueText => ValueText;

        bool IValueField.SetValueFromText(string text, bool notify)
        {
            if (!TryParse(text ?? string.Empty, out var v)) return false;
            if (notify) value = v; else SetValueWithoutNotify(v);
            return true;
        }
    }

    public abstract class TextInputBaseField<T> : BaseField<T>
    {
        protected TextInputBaseField(string label) : base(label) { }
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) => SetValueWithoutNotify(string.Empty);
        public bool multiline { get; set; }
        public string text { get => value; set => this.value = value; }
        internal override string Coerce(string v) => v == null ? string.Empty : maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        internal override bool TryParse(string text, out string v) { v = text; return true; }
        internal override string ValueText => UITreeDump.Quote(isPasswordField ? new string(maskChar, value.Length) : value);
    }

    public class IntegerField : TextInputBaseField<int>
    {
        public IntegerField() : this(null) { }
        public IntegerField(string label) : base(label) { }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) => RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) value = !value; });
        public string text { get; set; }
    }

    public class RadioButton : BaseField<bool>
    {
        public RadioButton() : this(null) { }
        public RadioButton(string label) : base(label) => RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) value = true; });
        public string text { get; set; }
    }

    /// The radio buttons of the group are the RadioButtons below it (those made from choices and any added ones);
    /// checking one sets the group's value to its index and unchecks the others.
    public class RadioButtonGroup : BaseField<int>
    {
        readonly List<RadioButton> _made = new List<RadioButton>();
        List<string> _choices = new List<string>();

        public RadioButtonGroup() : this(null) { }
        public RadioButtonGroup(string label, List<string> radioButtonChoices = null) : base(label)
        {
            SetValueWithoutNotify(-1);
            RegisterCallback<ChangeEvent<bool>>(OnRadioChanged);
            if (radioButtonChoices != null) choices = radioButtonChoices;
        }

        public IEnumerable<string> choices
        {
            get => _choices;
            set
            {
                foreach (var r in _made) r.RemoveFromHierarchy();
                _made.Clear();
                _choices = value?.ToList() ?? new List<string>();
                foreach (var c in _choices) { var r = new RadioButton { text = c }; _made.Add(r); Add(r); }
                SetValueWithoutNotify(this.value);
            }
        }

        List<RadioButton> Radios => Query<RadioButton>().ToList();

        public override void SetValueWithoutNotify(int newValue)
        {
            base.SetValueWithoutNotify(newValue);
            var radios = Radios;
            for (int i = 0; i < radios.Count; i++) radios[i].SetValueWithoutNotify(i == newValue);
        }

        void OnRadioChanged(ChangeEvent<bool> e)
        {
            if (!e.newValue || !(e.target is RadioButton r)) return;
            int i = Radios.IndexOf(r);
            if (i < 0) return;
            value = i;
            SetValueWithoutNotify(i);
        }

        internal override bool TryParse(string text, out int v)
        {
            v = Radios.FindIndex(r => r.text == text);
            return v >= 0 || base.TryParse(text, out v) && v >= -1;
        }

        internal override string ValueText =>
            value >= 0 && value < Radios.Count ? value + " " + UITreeDump.Quote(Radios[value].text) : value.ToString(CultureInfo.InvariantCulture);
    }

    public abstract class BaseSlider<T> : BaseField<T> where T : IComparable<T>
    {
        T _low, _high;
        protected BaseSlider(string label, T start, T end) : base(label) { _low = start; _high = end; }
        public T lowValue { get => _low; set { _low = value; SetValueWithoutNotify(this.value); } }
        public T highValue { get => _high; set { _high = value; SetValueWithoutNotify(this.value); } }

        internal override T Coerce(T v)
        {
            T lo = _low.CompareTo(_high) <= 0 ? _low : _high, hi = _low.CompareTo(_high) <= 0 ? _high : _low;
            return v.CompareTo(lo) < 0 ? lo : v.CompareTo(hi) > 0 ? hi : v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }
        /// <summary>
        /// Unity's Slider constructor also takes a slider direction and a page size. This stub
        /// takes only the label and the range, with the same 0 to 10 default.
        /// </summary>
        public Slider(string label, float start = 0f, float end = 10f) : base(label, start, end) { }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null) { }
        /// <summary>
        /// As with Slider, Unity's SliderInt constructor also takes a direction and a page size,
        /// which this stub leaves out.
        /// </summary>
        public SliderInt(string label, int start = 0, int end = 10) : base(label, start, end) { }
    }

    public class DropdownField : BaseField<string>
    {
        List<string> _choices = new List<string>();
        int _index = -1;

        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { }

        public virtual List<string> choices
        {
            get => _choices;
            set { _choices = value ?? new List<string>(); SetValueWithoutNotify(this.value); }
        }

        public int index
        {
            get => _index;
            set
            {
                int i = value >= 0 && value < _choices.Count ? value : -1;
                this.value = i >= 0 ? _choices[i] : null;
                _index = i;
            }
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            _index = newValue == null ? -1 : _choices.IndexOf(newValue);
        }

        internal override bool TryParse(string text, out string v)
        {
            v = _choices.Contains(text) ? text
                : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i >= 0 && i < _choices.Count ? _choices[i] : null;
            return v != null;
        }

        internal override string ValueText => value == null ? "(none)" : UITreeDump.Quote(value);
    }


    public class Image : VisualElement
    {
        /// <summary>
        /// Only the texture is kept. Unity's Image also has sprite, vectorImage, scaleMode,
        /// tintColor and uv, which this stub lacks.
        /// </summary>
        public Texture image { get; set; }
    }

    /// <summary>
    /// This body is empty. Unity's TemplateContainer also carries a templateId, which this stub
    /// lacks.
    /// </summary>
    public class TemplateContainer : VisualElement { }
}
