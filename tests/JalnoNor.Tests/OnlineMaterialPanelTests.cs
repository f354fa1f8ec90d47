/*
 * Checks that typing a search into the online material panel keeps the selected asset's details
 * shown.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class OnlineMaterialPanelTests
{
    [Fact]
    public void ASearchKeepsTheSelectedMaterialSelected()
    {
        var go = new GameObject("online panel test");
        var doc = go.AddComponent<UIDocument>();
        doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("PaintTool");
        var catalog = go.AddComponent<OnlineMaterialCatalog>();
        foreach (string title in new[] { "Alpha", "Brick", "Brick Red" })
            catalog.assets.Add(new OnlineAsset { title = title, id = title });
        var panel = go.AddComponent<OnlineMaterialPanel>();
        panel.Initialize(doc, catalog, null, null);

        // Index 1 is Brick. After the lowercase search "brick", the detail title must still read
        // Brick and not switch to another entry.
        panel.SelectAsset(1);
        doc.rootVisualElement.Q<TextField>("online-search").value = "brick";

        Assert.Equal("Brick", doc.rootVisualElement.Q<Label>("online-detail-title").text);
        Object.DestroyImmediate(go);
    }
}
