/*
 * Checks that choosing Keep Current in the fresh-canvas resolution prompt ends the wait and calls
 * back with the size UserPreferences.GetPaintResolution gives when passed 2048.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class ResolutionPromptTests
{
    [Fact]
    public void KeepCurrentOnAFreshCanvasRunsTheLoadAtTheRememberedSize()
    {
        var go = new GameObject("resolution prompt test");
        var doc = go.AddComponent<UIDocument>();
        var dialog = go.AddComponent<ResolutionChoiceDialogController>();
        dialog.Initialize(doc);
        int loadedAt = 0;
        dialog.ShowForFreshCanvas(2048, px => loadedAt = px);

        // The button is found by its visible text.
        Button keep = doc.rootVisualElement.Query<Button>().ToList().First(b => b.text == "Keep Current");
        using (var press = NavigationSubmitEvent.GetPooled()) { press.target = keep; keep.SendEvent(press); }

        Assert.False(dialog.IsAwaiting);
        Assert.Equal(UserPreferences.GetPaintResolution(2048), loadedAt);
        Object.DestroyImmediate(go);
    }
}
