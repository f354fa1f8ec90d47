/// <summary>
/// The Brushes (stamps) window. Opening it tells the stamps panel, which starts from the
/// brush's current stamp.
/// </summary>
public class StampsWindowController : DocumentWindowController
{
    public StampsPanel stampsPanel;

    protected override string Prefix => "stamps";
    protected override string Title => "Brushes";

    protected override void OnOpened()
    {
        if (stampsPanel != null) stampsPanel.OnWindowOpened();
    }
}
