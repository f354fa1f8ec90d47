/// <summary>
/// Names kinds of content tree; None is the zero, default value.
/// </summary>
public enum ContentTreeKind {
    None,
    LightWave,
    Maya,
    Max,
    Modo,
}
