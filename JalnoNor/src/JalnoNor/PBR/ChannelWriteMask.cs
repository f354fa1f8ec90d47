using System;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Per-channel paint write mask: the user toggles which PBR channels a stroke writes.
    /// Channels that are off keep their existing map content.
    ///
    /// Launch defaults: Color and Opacity ON; Normal, Metal, Rough, AO, Height and Emission OFF.
    /// Clearing the last written channel turns Color back on, so the mask is never empty.
    /// Every change is saved to PlayerPrefs and raises OnChanged.
    /// </summary>
    public class ChannelWriteMask : MonoBehaviour
    {
        // PlayerPrefs keys (the eight channel flags).
        public const string KeyAlbedo     = "smp.chmask.albedo";
        public const string KeyNormal     = "smp.chmask.normal";
        public const string KeyMetallic   = "smp.chmask.metallic";
        public const string KeyRough      = "smp.chmask.rough";
        public const string KeyAO         = "smp.chmask.ao";
        public const string KeyHeight     = "smp.chmask.height";
        public const string KeyEmissive   = "smp.chmask.emissive";
        public const string KeyOpacity    = "smp.chmask.opacity";
        public const string KeyLegacyColorOnly = "smp.plainstroke.coloronly"; // legacy plugin key

        // Field defaults: every channel except Emission ON; Initialize resets to the launch defaults.
        public bool writeAlbedo     = true;
        public bool writeNormal     = true;
        public bool writeMetallic   = true;
        public bool writeRough      = true;
        public bool writeAO         = true;
        public bool writeHeight     = true;
        public bool writeEmissive   = false;  // opt-in
        /// <summary>
        /// Because AnyWriting skips Opacity, a mask with only Opacity on counts as empty.
        /// </summary>
        public bool writeOpacity    = true;   // Opacity: the presence footprint; not counted by AnyWriting.

        public static readonly PaintChannel[] AllChannels =
        {
            PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic,
            PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive, PaintChannel.Opacity
        };

        /// <summary>Short label for a channel (panel copy).</summary>
        public static string ShortNameOf(PaintChannel ch)
        {
            if (ch == PaintChannel.Albedo)   return "Color";
            if (ch == PaintChannel.Normal)   return "Norm";
            if (ch == PaintChannel.Metallic) return "Metal";
            if (ch == PaintChannel.Rough)    return "Rough";
            if (ch == PaintChannel.AO)       return "AO";
            if (ch == PaintChannel.Opacity)  return "Opacity";
            if (ch == PaintChannel.Emissive) return "Emit";
            return "Height";
        }

        public event Action OnChanged;

        /// <summary>
        /// Applies the launch state: Color and Opacity ON, all other channels OFF.
        /// </summary>
        public void Initialize()
        {
            // Neither saves nor raises OnChanged, so listeners and PlayerPrefs are not told about
            // the reset.
            LoadPreferences();
        }

        /// <summary>Applies the launch defaults; saved prefs are not read.</summary>
        public void LoadPreferences()
        {
            // Always reset to the launch defaults without writing them back to PlayerPrefs,
            // so channels saved by an earlier session do not come back on.
            ResetToLaunchDefaults();
        }

        /// <summary>Force the launch defaults (Color and Opacity ON, all else OFF), bypassing saved prefs.</summary>
        public void ResetToLaunchDefaults()
        {
            writeAlbedo   = true;
            writeNormal   = false;
            writeMetallic = false;
            writeRough    = false;
            writeAO       = false;
            writeHeight   = false;
            writeEmissive = false;
            writeOpacity  = true;
        }

        /// <summary>Persist the current mask.</summary>
        public void SavePreferences()
        {
            PlayerPrefs.SetInt(KeyAlbedo,     writeAlbedo ? 1 : 0);
            PlayerPrefs.SetInt(KeyNormal,     writeNormal ? 1 : 0);
            PlayerPrefs.SetInt(KeyMetallic,   writeMetallic ? 1 : 0);
            PlayerPrefs.SetInt(KeyRough,      writeRough ? 1 : 0);
            PlayerPrefs.SetInt(KeyAO,         writeAO ? 1 : 0);
            PlayerPrefs.SetInt(KeyHeight,     writeHeight ? 1 : 0);
            PlayerPrefs.SetInt(KeyEmissive,   writeEmissive ? 1 : 0);
            PlayerPrefs.SetInt(KeyOpacity,    writeOpacity ? 1 : 0);
        }

        // ── Queries ──

        /// <summary>Stroke-write flag for a channel (any unlisted channel maps to Height).</summary>
        public bool IsWriting(PaintChannel ch)
        {
            if (ch == PaintChannel.Albedo)   return writeAlbedo;
            if (ch == PaintChannel.Normal)   return writeNormal;
            if (ch == PaintChannel.Metallic) return writeMetallic;
            if (ch == PaintChannel.Rough)    return writeRough;
            if (ch == PaintChannel.AO)       return writeAO;
            if (ch == PaintChannel.Opacity)  return writeOpacity;
            if (ch == PaintChannel.Emissive) return writeEmissive;
            return writeHeight;
        }

        public bool AnyWriting()
        {
            // Opacity is left out on purpose. Set relies on this to turn Color back on when
            // Opacity is the only channel left.
            return writeAlbedo || writeNormal || writeMetallic || writeRough || writeAO || writeHeight || writeEmissive;
        }

        /// <summary>Material maps only (Normal/Metallic/Rough/AO/Height/Emissive) — excludes Albedo.</summary>
        public bool AnyChannelWriting()
        {
            return writeNormal || writeMetallic || writeRough || writeAO || writeHeight || writeEmissive;
        }

        /// <summary>True when Color is off while some material channel is writing.</summary>
        public bool AlbedoSuppressed()
        {
            return !writeAlbedo && AnyChannelWriting();
        }

        // ── Mutations (each fires OnChanged once) ──

        /// <summary>Set one channel; does nothing if the value is unchanged. Clearing the last active
        /// channel re-enables Color so the mask can never be empty.</summary>
        public void Set(PaintChannel ch, bool on)
        {
            // No save and no event when nothing changes.
            if (IsWriting(ch) == on) { return; }
            if (ch == PaintChannel.Albedo)   { writeAlbedo = on; }
            else if (ch == PaintChannel.Normal)   { writeNormal = on; }
            else if (ch == PaintChannel.Metallic) { writeMetallic = on; }
            else if (ch == PaintChannel.Rough)    { writeRough = on; }
            else if (ch == PaintChannel.AO)       { writeAO = on; }
            else if (ch == PaintChannel.Opacity)  { writeOpacity = on; }
            else if (ch == PaintChannel.Emissive) { writeEmissive = on; }
            else { writeHeight = on; }
            // For example, clearing Color in the launch state (Color and Opacity on) turns Color
            // straight back on. The net mask is unchanged, but it is still saved and OnChanged
            // still fires.
            if (!AnyWriting())
            {
                writeAlbedo = true; // an empty write set is not meaningful
            }
            SavePreferences();
            Fire();
        }

        public void Toggle(PaintChannel ch)
        {
            // Reads the current flag, so with the Height fallback any unlisted channel toggles
            // Height.
            Set(ch, !IsWriting(ch));
        }

        /// <summary>Solo: write only the given channel. If it is already the only channel
        /// writing, all channels are enabled again instead.</summary>
        public void Solo(PaintChannel ch)
        {
            bool soloed = IsWriting(ch);
            // Opacity does not count here, since Solo leaves it alone. In the launch state Solo(Color)
            // therefore sees Color as already soloed.
            for (int i = 0; i < AllChannels.Length && soloed; i++)
            {
                if (AllChannels[i] != ch && AllChannels[i] != PaintChannel.Opacity && IsWriting(AllChannels[i])) { soloed = false; }
            }
            // SetAll(true) leaves Emissive and Opacity as they are, so un-soloing never turns
            // Emission on.
            if (soloed) { SetAll(true); return; }
            writeAlbedo   = (ch == PaintChannel.Albedo);
            writeNormal   = (ch == PaintChannel.Normal);
            writeMetallic = (ch == PaintChannel.Metallic);
            writeRough    = (ch == PaintChannel.Rough);
            writeAO       = (ch == PaintChannel.AO);
            writeHeight   = (ch == PaintChannel.Height);
            // Soloing Opacity clears every other flag without the Color fallback that Set applies,
            // so AnyWriting is false afterwards.
            writeEmissive = (ch == PaintChannel.Emissive);
            // Solo leaves Opacity alone unless Opacity itself is soloed.
            if (ch == PaintChannel.Opacity) { writeOpacity = true; }
            SavePreferences();
            Fire();
        }

        /// <summary>Enable/disable the material channels; Albedo always stays enabled.</summary>
        public void SetAll(bool on)
        {
            // Opacity is not touched here, so REFRESH never wipes the presence footprint.
            writeAlbedo = true;
            writeNormal = on;
            writeMetallic = on;
            writeRough = on;
            writeAO = on;
            writeHeight = on;
            // Emissive is opt-in: enabling all never turns emission on.
            if (!on) { writeEmissive = false; }
            SavePreferences();
            Fire();
        }

        /// <summary>True when Color is writing and no material channel is.</summary>
        public bool IsColorOnly()
        {
            return writeAlbedo && !AnyChannelWriting();
        }

        /// <summary>
        /// Switch Color-Only mode: on writes Color alone (material channels off, Emissive and
        /// Opacity unchanged); off enables all channels again.
        /// </summary>
        public void SetColorOnly(bool on)
        {
            // Emissive and Opacity are not considered, so Color plus Emission still counts as
            // Color-Only.
            if (IsColorOnly() == on) { return; }
            if (!on)
            {
                // Off => every channel writing ON.
                SetAll(true);
                return;
            }
            writeAlbedo = true;
            // Emissive and Opacity are left unchanged here.
            writeNormal = false; writeMetallic = false; writeRough = false; writeAO = false; writeHeight = false;
            SavePreferences();
            Fire();
        }

        public void Fire()
        {
            // Handlers run synchronously after the prefs have been saved, so an exception in one
            // of them does not undo the saved mask.
            if (OnChanged != null) { OnChanged(); }
        }
    }
}
