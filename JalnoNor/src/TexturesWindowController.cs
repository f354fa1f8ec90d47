/// <summary>
/// The Textures window. Opening it tells the textures panel, which highlights the brush's
/// current texture.
/// </summary>
public class TexturesWindowController : DocumentWindowController
{
    public TexturesPanel texturesPanel;

    protected override string Prefix => "textures";
    protected override string Title => "Textures";

    protected override void OnOpened()
    {
        if (texturesPanel != null) texturesPanel.OnWindowOpened();
    }
}
