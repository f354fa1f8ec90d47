// The vertex-colour panel handed to the UI bootstrap.

using UnityEngine;

/// <summary>Only created and passed along by TestSceneSetup so far; it carries no members until a caller uses them.</summary>
public class VertexColorPanel : MonoBehaviour
{
}
