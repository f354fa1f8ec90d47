// Stand-in for UnityEngine.UIElements.VisualTreeAsset (Unity UI Toolkit, not available here): no UXML is read, so a clone is an empty TemplateContainer.
namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree() => new TemplateContainer(name);

        public void CloneTree(VisualElement target)
        {
        }
    }
}
