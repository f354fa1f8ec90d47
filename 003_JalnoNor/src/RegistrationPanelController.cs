// The project's License section: shows the trial status and refuses registration codes.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Fills the "section-license" element of the settings sidebar: the status line, a code field and a
/// Register button whose answer is always the refusal from <see cref="RegistrationManager.TryRegister"/>.
/// </summary>
public class RegistrationPanelController : MonoBehaviour
{
    public RegistrationManager registration;
    private Label status;
    private TextField codeField;

    public void Initialize(UIDocument doc, RegistrationManager manager)
    {
        registration = manager;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement section = doc.rootVisualElement.Q<VisualElement>("section-license");
        if (section == null) return;
        status = new Label();
        status.style.whiteSpace = WhiteSpace.Normal;
        section.Add(status);
        codeField = new TextField("Code");
        section.Add(codeField);
        section.Add(new Button(OnRegister) { text = "Register" });
        Refresh();
    }

    private void OnRegister()
    {
        string message = "Registration is not available in this build.";
        if (registration != null) registration.TryRegister(codeField != null ? codeField.value : "", out message);
        if (status != null) status.text = "Trial version. " + message;
    }

    public void Refresh()
    {
        if (status != null) status.text = registration != null && registration.IsRegistered() ? "Registered." : "Trial version.";
    }
}
