// Stand-in for UnityEngine.UIElements.VisualTreeAsset (Unity UI Toolkit, not available here): holds a UXML document and builds its elements (type by tag, attributes set as the matching properties; inline style is ignored).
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
            Type type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + node.Name.LocalName);
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type))
            {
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
                else if (key != "style")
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

        private static void SetProperty(VisualElement element, string attribute, string text)
        {
            string[] parts = attribute.Split('-');
            string member = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                member += char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            }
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
