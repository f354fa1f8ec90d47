using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The License section of the settings page: the licence state as RegistrationManager reports it
/// and this machine's device id (with Copy, for support requests). Store purchases have no
/// licence to show, so the section is hidden for them. This panel decides nothing about the
/// licence; registering is done by the RegistrationPanelController in the same section.
/// </summary>
public class LicenseSettingsPanel : MonoBehaviour
{
    public RegistrationManager registration;

    private VisualElement section;
    private Label stateLabel;
    private Label deviceLabel;

    public void Initialize(UIDocument doc, RegistrationManager manager)
    {
        registration = manager;
        if (doc == null || doc.rootVisualElement == null) return;
        section = doc.rootVisualElement.Q("section-license");
        if (section == null) return;
        if (RegistrationManager.IsStorePurchase)
        {
            section.style.display = DisplayStyle.None;
            return;
        }
        VisualElement host = section;
        CollapsibleSection collapsible = section as CollapsibleSection;
        if (collapsible != null) host = collapsible.Content;
        var box = new VisualElement { name = "license-status" };
        box.style.marginBottom = 6f;
        stateLabel = new Label();
        box.Add(stateLabel);
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
        deviceLabel = new Label();
        deviceLabel.style.flexGrow = 1f;
        deviceLabel.style.opacity = 0.75f;
        row.Add(deviceLabel);
        row.Add(new Button(CopyDeviceId) { text = "Copy", tooltip = "Copy the device id, for a support request" });
        box.Add(row);
        host.Insert(0, box);
        Refresh();
    }

    public void Refresh()
    {
        if (stateLabel == null) return;
        bool registered = registration != null && registration.IsRegistered();
        stateLabel.text = registered ? "Registered." : (registration != null && !string.IsNullOrEmpty(registration.lastMessage) ? registration.lastMessage : "Trial version.");
        deviceLabel.text = "Device id: " + (registration != null ? registration.deviceId : "-");
    }

    void CopyDeviceId()
    {
        if (registration == null || string.IsNullOrEmpty(registration.deviceId)) return;
        GUIUtility.systemCopyBuffer = registration.deviceId;
    }

    void OnEnable()
    {
        Refresh();
    }
}
