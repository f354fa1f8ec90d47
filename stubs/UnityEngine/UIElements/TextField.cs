// Stand-in for UnityEngine.UIElements TextInputBaseField<T>, TextField, TextValueField<T>, IntegerField and FloatField (Unity UI Toolkit, not available here): the text and the value are kept in step; nothing is typed since there is no keyboard.
using System.Globalization;

namespace UnityEngine.UIElements
{
    public interface ITextEdition
    {
        bool isDelayed { get; set; }
        int maxLength { get; set; }
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition
    {
        public new static readonly string ussClassName = "unity-base-text-field";
        public new static readonly string inputUssClassName = ussClassName + "__input";
        public static readonly string textInputUssName = "unity-text-input";
        private readonly TextElement textElement;
        private int maxLengthValue = -1;

        protected TextInputBaseField(string label, int maxLength, char maskChar) : base(label, null)
        {
            AddToClassList(ussClassName);
            visualInput.name = textInputUssName;
            visualInput.AddToClassList(inputUssClassName);
            textElement = new TextElement();
            visualInput.Add(textElement);
            maxLengthValue = maxLength;
            this.maskChar = maskChar;
        }

        public ITextEdition textEdition => this;

        public string text
        {
            get { return textElement.text; }
            protected set { textElement.SetValueWithoutNotify(Truncate(value)); }
        }

        public bool multiline { get; set; }
        public bool isDelayed { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; }
        public string placeholder { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
        public bool selectAllOnFocus { get; set; }
        public bool selectAllOnMouseUp { get; set; }
        public int cursorIndex { get; private set; }
        public int selectIndex { get; private set; }

        public int maxLength
        {
            get { return maxLengthValue; }
            set
            {
                maxLengthValue = value;
                text = text;
            }
        }

        public void SelectAll()
        {
            selectIndex = 0;
            cursorIndex = text.Length;
        }

        private string Truncate(string s)
        {
            s = s ?? string.Empty;
            return maxLengthValue >= 0 && s.Length > maxLengthValue ? s.Substring(0, maxLengthValue) : s;
        }
    }

    public class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        public TextField() : this(null)
        {
        }

        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar)
        {
        }

        public TextField(string label) : this(label, -1, false, false, '*')
        {
        }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, maxLength, maskChar)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            SetValueWithoutNotify(string.Empty);
        }

        public override string value
        {
            get { return base.value; }
            set { base.value = value ?? string.Empty; }
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            text = newValue;
            base.SetValueWithoutNotify(text);
        }
    }

    public abstract class TextValueField<TValueType> : TextInputBaseField<TValueType>
    {
        protected TextValueField(string label, int maxLength) : base(label, maxLength, '*')
        {
        }

        public string formatString { get; set; }

        /// <summary>
        /// Only the value-to-text direction exists here. Unity's TextValueField also has
        /// StringToValue, which parses typed text back into the value; this stub has no such step.
        /// </summary>
        protected abstract string ValueToString(TValueType value);

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            text = ValueToString(rawValue);
        }
    }

    public class IntegerField : TextValueField<int>
    {
        public new static readonly string ussClassName = "unity-integer-field";

        public IntegerField() : this(null)
        {
        }

        public IntegerField(int maxLength) : this(null, maxLength)
        {
        }

        public IntegerField(string label, int maxLength = 1000) : base(label, maxLength)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(0);
        }

        protected override string ValueToString(int v) => v.ToString(formatString, CultureInfo.InvariantCulture);

    }

    public class FloatField : TextValueField<float>
    {
        public new static readonly string ussClassName = "unity-float-field";

        public FloatField() : this(null)
        {
        }

        public FloatField(int maxLength) : this(null, maxLength)
        {
        }

        public FloatField(string label, int maxLength = 1000) : base(label, maxLength)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(0f);
        }

        protected override string ValueToString(float v) => v.ToString(formatString, CultureInfo.InvariantCulture);

    }
}
