using UnityEngine;

/// <summary>Tags the light objects WE added (Rim, Fill) so they can be told apart from the user's own
/// lights.</summary>
public class StudioLightMarker : MonoBehaviour
{
    public string role;

    public static bool IsSupport(Light l) { return l != null && l.GetComponent<StudioLightMarker>() != null; }
}

/// <summary>The Rim and Fill support lights, added beside the scene's own Key light and disabled until
/// a control raises them above zero.
///   - Key:  the directional light the scene already has.
///   - Rim:  behind the subject (opposite the camera), up high.
///   - Fill: out front, across from the Key.
/// All are directional, so only their rotation matters.</summary>
public class StudioLightRig : MonoBehaviour
{
    public const string RoleKey = "key", RoleRim = "rim", RoleFill = "fill";

    /// <summary>The ceiling a strength is clamped to.</summary>
    public float maxStrength = 5f;

    public Light keyLight;                       // the scene's own Key
    public Light rimLight;                       // behind the subject, up high
    public Light fillLight;                      // out front, across from the key

    public Color rimColor = Color.white;
    public Color fillColor = new Color(0.82f, 0.89f, 1f, 1f);   // cool white by default

    public float rimStrength;                    // 0 = off
    public float fillStrength;

    /// <summary>Which light is aimed: key, rim or fill.</summary>
    public string aimRole = RoleKey;

    /// <summary>How far the rim is lifted above the camera's ray.</summary>
    public float rimLift = 0.6f;

    /// <summary>Sideways offset of the rim along the camera's right axis.</summary>
    public float rimSide;

    /// <summary>How far up the fill points relative to the key.</summary>
    public float fillHeightKeep = 0.5f;
    /// <summary>Floor on the fill's forward component - so the fill stays out front.</summary>
    public float fillMinForward = 0.35f;

    /// <summary>The last AutoAim's result.</summary>
    public string lastReport = "";

    /// <summary>Whether the rim / fill has been aimed; once placed it keeps its direction.</summary>
    public bool rimPlaced, fillPlaced;

    // While a support light is on, the Key stays the scene's sun.
    void Update()
    {
        // With both support lights off, the sun is left alone.
        if (!(rimLight != null && rimLight.enabled) && !(fillLight != null && fillLight.enabled)) return;
        if (keyLight == null) FindKeyLight();
        // Reasserted every frame while a support light is on, so the Key stays the sun even if
        // something else changes it.
        if (keyLight != null && RenderSettings.sun != keyLight) RenderSettings.sun = keyLight;
    }
    /// <summary>Find (don't create) the scene's own directional Key light.</summary>
    public void FindKeyLight()
    {
        if (keyLight != null) return;
        var all = FindObjectsOfType<Light>();
        foreach (var l in all)
        {
            if (l == null || l.type != LightType.Directional) continue;
            // Support lights are directional too, so without this check Rim or Fill could be taken
            // as the Key.
            if (StudioLightMarker.IsSupport(l)) continue;   // skip any support light we added
            // The first directional light found wins; with several, which one depends on
            // FindObjectsOfType order.
            keyLight = l;
            return;
        }
    }

    /// <summary>Create Rim and Fill only when a caller actually needs them.</summary>
    public void EnsureLights()
    {
        if (rimLight == null) rimLight = MakeLight("RimLight", RoleRim, rimColor);
        if (fillLight == null) fillLight = MakeLight("FillLight", RoleFill, fillColor);
    }

    UnityEngine.Light MakeLight(string objName, string role, Color c)
    {
        var go = new GameObject(objName);
        go.transform.SetParent(transform, false);
        var marker = go.AddComponent<StudioLightMarker>();
        marker.role = role;
        var l = go.AddComponent<Light>();
        l.type = LightType.Directional;     // parallel rays - lights the whole model by direction
        l.shadows = LightShadows.None;      // support lights don't cast
        l.renderMode = LightRenderMode.ForcePixel;
        l.color = c;
        // Stays off until SetStrength or SetColor raises the strength above zero.
        l.intensity = 0f;                   // starts at zero and off
        l.enabled = false;
        // A starting rotation only; AutoAim replaces it the first time the light is raised.
        go.transform.rotation = Quaternion.Euler(50f, 150f, 0f);
        return l;
    }

    /// <summary>The light a role belongs to; Key is the scene's own directional light.</summary>
    public Light LightFor(string role)
    {
        if (role == RoleRim) { EnsureLights(); return rimLight; }
        if (role == RoleFill) { EnsureLights(); return fillLight; }
        FindKeyLight();
        return keyLight;
    }

    /// <summary>The light the current aim role names.</summary>
    public Light AimedLight() { return LightFor(aimRole); }

    /// <summary>Set the aim role; anything other than rim or fill means key.</summary>
    public void SetAimRole(string role)
    {
        // Unknown or null roles fall back to key.
        aimRole = (role == RoleRim || role == RoleFill) ? role : RoleKey;
    }

    public float GetStrength(string role)
    {
        if (role == RoleRim) return rimStrength;
        if (role == RoleFill) return fillStrength;
        return 0f;
    }

    /// <summary>Set the rim / fill light's intensity - 0 turns the light off. A light not yet placed
    /// is auto-aimed from the camera when raised.</summary>
    public void SetStrength(string role, float value)
    {
        // Clamped to 0..maxStrength; a role that is neither rim nor fill still creates the lights
        // but changes nothing.
        value = Mathf.Clamp(value, 0f, maxStrength);
        EnsureLights();
        if (role == RoleRim)
        {
            rimStrength = value;
            // Aimed only on the first raise; later raises keep the direction the user set.
            if (value > 0f && !rimPlaced) AutoAim(RoleRim);
            Apply(rimLight, rimStrength, rimColor);
        }
        else if (role == RoleFill)
        {
            fillStrength = value;
            if (value > 0f && !fillPlaced) AutoAim(RoleFill);
            Apply(fillLight, fillStrength, fillColor);
        }
    }

    public Color GetColor(string role)
    {
        if (role == RoleRim) return rimColor;
        if (role == RoleFill) return fillColor;
        return Color.white;
    }

    public void SetColor(string role, Color c)
    {
        // Alpha is forced to 1.
        c.a = 1f;
        EnsureLights();
        if (role == RoleRim) { rimColor = c; Apply(rimLight, rimStrength, rimColor); }
        else if (role == RoleFill) { fillColor = c; Apply(fillLight, fillStrength, fillColor); }
    }

    void Apply(Light l, float strength, Color c)
    {
        if (l == null) return;
        l.color = c;
        l.intensity = strength;
        // A tiny threshold, so float residue from a slider counts as off.
        l.enabled = strength > 0.0001f;      // zero is off
        if (l.enabled)
        {
            FindKeyLight();
            if (keyLight != null) RenderSettings.sun = keyLight;
        }
    }

    /// <summary>Mark the rim / fill as placed, so raising it no longer re-aims it.</summary>
    public void MarkPlaced(string role)
    {
        if (role == RoleRim) rimPlaced = true;
        else if (role == RoleFill) fillPlaced = true;
    }

    /// <summary>Aim a light from the camera's current orientation.</summary>
    public void AutoAim(string role)
    {
        var cam = Camera.main;
        Vector3 forward = cam != null ? cam.transform.forward : Vector3.forward;
        Vector3 up = cam != null ? cam.transform.up : Vector3.up;
        Vector3 right = cam != null ? cam.transform.right : Vector3.right;

        Vector3 rayToLight;
        if (role == RoleRim)
        {
            // Behind the subject and up, shifted sideways by rimSide.
            rayToLight = -forward - up * rimLift + right * rimSide;
            EnsureLights();
            rimLight.transform.rotation = Quaternion.LookRotation(rayToLight.normalized, up);
            rimPlaced = true;
        }
        else if (role == RoleFill)
        {
            // Out front, across from the Key.
            FindKeyLight();
            // With no Key light, the Key's own corner ray stands in for its direction.
            Vector3 fromKey = keyLight != null ? keyLight.transform.forward : (forward + right * 0.7f - up * 0.7f).normalized;
            float rightC = Vector3.Dot(fromKey, right);
            float upC = Vector3.Dot(fromKey, up);
            float forwardC = Vector3.Dot(fromKey, forward);
            // A Key almost straight along the view gives no side to mirror, so the fill is pushed
            // to a fixed side at 0.6.
            if (Mathf.Abs(rightC) < 0.2f) rightC = 0.6f;
            // Mirrored across the view's right axis, its height scaled by fillHeightKeep, and its
            // forward part kept at least fillMinForward so it stays in front. E.g. rightC 0.5, upC
            // -0.6, forwardC 0.1 gives right -0.5, up -0.3, forward 0.35.
            rayToLight = right * -rightC + up * (upC * fillHeightKeep) + forward * Mathf.Max(forwardC, fillMinForward);
            EnsureLights();
            fillLight.transform.rotation = Quaternion.LookRotation(rayToLight.normalized, up);
            fillPlaced = true;
        }
        else
        {
            // Key: a corner ray from the camera's orientation.
            FindKeyLight();
            // The Key is never created; with none in the scene there is nothing to aim and no
            // report.
            if (keyLight == null) return;
            // Along the view, tilted to the right and downward.
            rayToLight = forward + right * 0.7f - up * 0.7f;
            keyLight.transform.rotation = Quaternion.LookRotation(rayToLight.normalized, up);
        }
        lastReport = "AutoAim " + role + " ray=" + rayToLight.normalized.ToString("F2");
        Debug.Log("[StudioLightRig] " + lastReport);
    }
}
