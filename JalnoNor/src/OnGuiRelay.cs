using System;
using UnityEngine;

/// <summary>
/// Relays this component's OnGUI message to a draw callback. Created disabled;
/// the caller enables it when the drawing should start.
/// </summary>
public class OnGuiRelay : MonoBehaviour
{
    public Action draw;

    public static OnGuiRelay Create(GameObject host, Action draw)
    {
        var relay = host.AddComponent<OnGuiRelay>();
        relay.draw = draw;
        // The type of the delegate's target, when it has one.
        relay.ownerName = draw != null && draw.Target != null
            ? draw.Target.GetType().Name
            : "";
        // Disabled on creation, so OnGUI does not run until the caller enables the relay.
        relay.enabled = false;
        return relay;
    }

    public void OnGUI()
    {
        if (draw != null)
            draw();
    }

    public string ownerName = "";
}
