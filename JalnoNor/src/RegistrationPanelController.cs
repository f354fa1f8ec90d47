// The licence page of the settings: shows the trial state, takes a code, and reports the answer.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the layout's "registration-panel" element: the current state (trial unless the manager says
/// otherwise), a code field and a Register button. The code goes to RegistrationManager.TryRegister, whose
/// answer is shown; this panel decides nothing about the licence itself.
/// </summary>
public class RegistrationPanelController : MonoBehaviour
{
    public UIDocument uiDocument;
    public RegistrationManager registration;
    public UIThemeController theme;

    private Label stateLabel;
    private TextField codeField;
    private Label answerLabel;

    public void Initialize(UIDocument doc, RegistrationManager manager)
    {
        uiDocument = doc;
        registration = manager;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (stateLabel != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement.Q("registration-panel");
        if (host == null) return;

        host.Add(SidebarSliderRow.Heading("LICENCE"));
        stateLabel = new Label();
        stateLabel.style.whiteSpace = WhiteSpace.Normal;
        host.Add(stateLabel);

        codeField = new TextField("Code");
        codeField.tooltip = "Your registration code.";
        host.Add(codeField);

        var register = new Button(Register);
        register.text = "Register";
        register.AddToClassList("tbtn");
        register.style.marginTop = 6f;
        AccentHoverButton.AttachAll(theme, register);
        host.Add(register);

        answerLabel = new Label();
        answerLabel.AddToClassList("tint-note");
        answerLabel.style.whiteSpace = WhiteSpace.Normal;
        host.Add(answerLabel);
        Refresh();
    }

    private void Register()
    {
        if (registration == null)
        {
            answerLabel.text = "Registration is not available in this session.";
            return;
        }
        registration.TryRegister(codeField != null ? codeField.value : "", out string message);
        answerLabel.text = message;
        Refresh();
    }

    private void Refresh()
    {
        if (stateLabel == null) return;
        bool registered = registration != null && registration.IsRegistered();
        stateLabel.text = registered ? "Registered." : "Trial version.";
    }
}
