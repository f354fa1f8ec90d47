// Stand-in for UnityEngine.AudioListener (Unity engine, not available here): keeps its enabled state; hears nothing, as there is no audio device.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
    }
}
