// Stand-in for UnityEngine.UIElements.VisualTreeAsset (Unity UI Toolkit, not available here): holds a UXML document and builds its elements (type by tag, attributes set as the matching properties; inline style sets the length, number and keyword values of element.style).
using System;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement document;

        internal static VisualTreeAsset FromUxml(string text)
        {
            VisualTreeAsset asset = CreateInstance<VisualTreeAsset>();
            asset.document = XDocument.Parse(text).Root;
            return asset;
        }

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree()
        {
            TemplateContainer container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            if (document == null || target == null)
            {
                return;
            }
            foreach (XElement child in document.Elements())
            {
                VisualElement element = Build(child);
                if (element != null)
                {
                    target.Add(element);
                }
            }
        }

        private static VisualElement Build(XElement node)
        {
            // Elements are looked up by tag name only among UnityEngine.UIElements types, and the
            // UXML namespace prefix is ignored; Unity builds elements through registered
            // factories, so custom controls from other namespaces work there but give null here.
            Type type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + node.Name.LocalName);
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type))
            {
                // Style and Template tags are dropped with no warning, so no stylesheet is
                // attached and no template is registered, unlike Unity.
                if (node.Name.LocalName != "Style" && node.Name.LocalName != "Template")
                {
                    Debug.LogWarning("UXML: unknown element " + node.Name.LocalName);
                }
                return null;
            }
            VisualElement element = (VisualElement)Activator.CreateInstance(type);
            XAttribute valueAttribute = null;
            foreach (XAttribute attribute in node.Attributes())
            {
                if (attribute.IsNamespaceDeclaration)
                {
                    continue;
                }
                string key = attribute.Name.LocalName;
                if (key == "class")
                {
                    foreach (string cls in attribute.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        element.AddToClassList(cls);
                    }
                }
                else if (key == "value")
                {
                    valueAttribute = attribute;
                }
                else if (key == "style")
                {
                    SetStyle(element, attribute.Value);
                }
                else
                {
                    SetProperty(element, key, attribute.Value);
                }
            }
            if (valueAttribute != null)
            {
                SetProperty(element, "value", valueAttribute.Value);
            }
            foreach (XElement child in node.Elements())
            {
                VisualElement built = Build(child);
                if (built != null)
                {
                    element.Add(built);
                }
            }
            return element;
        }

        /// <summary>Inline "name: value;" pairs onto element.style: lengths (px, %, auto), numbers and keywords; other values are skipped.</summary>
        private static void SetStyle(VisualElement element, string text)
        {
            foreach (string pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = pair.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                PropertyInfo property = typeof(IStyle).GetProperty(Member(pair.Substring(0, colon).Trim()));
                string value = pair.Substring(colon + 1).Trim();
                bool percent = value.EndsWith("%");
                float number;
                bool isNumber = float.TryParse(percent ? value.TrimEnd('%') : value.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                Type type = property != null ? property.PropertyType : null;
                if (type == typeof(StyleLength) && value == "auto")
                {
                    property.SetValue(element.style, new StyleLength(StyleKeyword.Auto));
                }
                else if (type == typeof(StyleLength) && isNumber)
                {
                    property.SetValue(element.style, new StyleLength(new Length(number, percent ? LengthUnit.Percent : LengthUnit.Pixel)));
                }
                else if (type == typeof(StyleFloat) && isNumber)
                {
                    property.SetValue(element.style, new StyleFloat(number));
                }
                else if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(StyleEnum<>))
                {
                    Type enumType = type.GetGenericArguments()[0];
                    property.SetValue(element.style, Activator.CreateInstance(type, Enum.Parse(enumType, value.Replace("-", ""), true)));
                }
            }
        }

        /// <summary>A UXML or USS name in C# form: "flex-grow" gives "flexGrow".</summary>
        private static string Member(string name)
        {
            string[] parts = name.Split('-');
            string member = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                member += char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            }
            return member;
        }

        private static void SetProperty(VisualElement element, string attribute, string text)
        {
            string member = Member(attribute);
            PropertyInfo property = null;
            for (Type t = element.GetType(); t != null && property == null; t = t.BaseType)
            {
                property = t.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            }
            if (property == null || !property.CanWrite || !(property.PropertyType.IsEnum || typeof(IConvertible).IsAssignableFrom(property.PropertyType)))
            {
                return;
            }
            Type type = property.PropertyType;
            object value;
            if (type == typeof(string))
            {
                value = text;
            }
            else if (type.IsEnum)
            {
                value = Enum.Parse(type, text.Replace("-", ""), true);
            }
            else
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            property.SetValue(element, value);
        }
    }
}
