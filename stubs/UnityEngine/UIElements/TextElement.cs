// Stand-in for UnityEngine.UIElements TextElement, Label and MeasureMode (Unity UI Toolkit, not available here): text is kept; it is measured at a fixed average glyph width since no font is rasterised.
using System;

namespace UnityEngine.UIElements
{
    public enum MeasureMode { Undefined, Exactly, AtMost }

    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        private string textValue = string.Empty;

        public TextElement()
        {
            AddToClassList(ussClassName);
        }

        public virtual string text
        {
            get { return textValue; }
            set { ((INotifyValueChanged<string>)this).value = value; }
        }

        string INotifyValueChanged<string>.value
        {
            get { return textValue; }
            set
            {
                string next = value ?? string.Empty;
                if (textValue != next)
                {
                    string previous = textValue;
                    SetValueWithoutNotify(next);
                    ValueChange.Send(this, previous, next);
                }
            }
        }

        public virtual void SetValueWithoutNotify(string newValue)
        {
            string text = newValue ?? string.Empty;
            if (text != textValue)
            {
                textValue = text;
                Panel.TouchLayout();
            }
        }

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            Vector2 size = TextSize(textToMeasure, resolvedStyle.fontSize);
            if (widthMode == MeasureMode.Exactly)
            {
                size.x = width;
            }
            else if (widthMode == MeasureMode.AtMost)
            {
                size.x = Math.Min(size.x, width);
            }
            if (heightMode == MeasureMode.Exactly)
            {
                size.y = height;
            }
            else if (heightMode == MeasureMode.AtMost)
            {
                size.y = Math.Min(size.y, height);
            }
            return size;
        }

        internal override Vector2 MeasureContent() => TextSize(text, resolvedStyle.fontSize);

        internal static Vector2 TextSize(string s, float fontSize)
        {
            if (string.IsNullOrEmpty(s))
            {
                return Vector2.zero;
            }
            string[] lines = s.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            // Unity measures text with the font's own glyph metrics. Here every character counts
            // as 0.55 of the font size wide, and every line as 1.25 of it high. For example,
            // "ab\ncde" at font size 10 gives 3 × 10 × 0.55 = 16.5 wide and 2 × 10 × 1.25 = 25
            // high.
            return new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.25f);
        }
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";

        public Label() : this(string.Empty)
        {
        }

        public Label(string text)
        {
            AddToClassList(ussClassName);
            this.text = text;
        }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        private Texture imageValue;
        private Sprite spriteValue;

        public Image()
        {
            AddToClassList(ussClassName);
            scaleMode = ScaleMode.ScaleToFit;
            tintColor = Color.white;
            uv = new Rect(0f, 0f, 1f, 1f);
        }

        public Texture image
        {
            get { return imageValue; }
            set { imageValue = value; spriteValue = null; vectorImage = value == null ? vectorImage : null; MarkDirtyRepaint(); }
        }

        public Sprite sprite
        {
            get { return spriteValue; }
            set { spriteValue = value; imageValue = value == null ? imageValue : null; MarkDirtyRepaint(); }
        }

        public VectorImage vectorImage { get; set; }
        public Rect uv { get; set; }
        public ScaleMode scaleMode { get; set; }
        public Color tintColor { get; set; }

        internal override Vector2 MeasureContent()
        {
            if (imageValue != null)
            {
                return new Vector2(imageValue.width, imageValue.height);
            }
            return spriteValue != null ? new Vector2(spriteValue.rect.width, spriteValue.rect.height) : Vector2.zero;
        }
    }

    public class Box : VisualElement
    {
        public static readonly string ussClassName = "unity-box";

        public Box()
        {
            AddToClassList(ussClassName);
        }
    }

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer()
        {
        }

        public TemplateContainer(string templateId)
        {
            this.templateId = templateId;
        }

        public string templateId { get; }
    }
}
