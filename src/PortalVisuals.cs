/*
 * Keeps one cloned rune FX per portal record, stored in _entries. Apply and ApplyAll create,
 * refresh or replace these entries. Tick recolors them. Remove and Clear destroy them. The
 * template is captured lazily from a loaded runestone. Until a search succeeds, Apply stores an
 * entry with no FX, and a later Apply call on the same arch attaches it. Each entry caches its
 * VisualEffect and Light components once, so recoloring never walks the clone's hierarchy again.
 */
using System;
using System.Collections.Generic;
using SSSGame;
using UnityEngine;
using UnityEngine.VFX;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace AskaTeleportation;

// Everything that makes a christened Runestone look like a gate of Bifrost: one resident
// runestone's rune glyph FX is captured as a template, cloned for each gate and placed at
// its arch. The glyphs are tinted by writing the "Color" property of each VisualEffect in
// the clone, and the clone's lights are moved onto the same color, either a fixed color
// or a rainbow that turns over time.
internal static class PortalVisuals
{
    /// <summary>
    /// Written as a Vector4 exposed property. Effects that do not expose a Vector4 with this name
    /// are left untouched.
    /// </summary>
    private const string VfxColorProperty = "Color";
    /// <summary>
    /// At 0.15 turns per second the hue completes a full cycle about every 6.7 seconds.
    /// </summary>
    private const float RainbowSpeed = 0.15f; // hue turns per second

    /// <summary>
    /// Per-portal state. Effects and Lights are filled from the clone once at attach time and
    /// reused by every ApplyColor call.
    /// </summary>
    private sealed class Entry
    {
        public Structure? Arch;
        public GameObject? RuneFx;
        public readonly List<VisualEffect> Effects = new();
        public readonly List<Light> Lights = new();
    }

    /// <summary>
    /// One entry per record. An entry is dropped and rebuilt when its record is applied to a
    /// different arch.
    /// </summary>
    private static readonly Dictionary<PortalRecord, Entry> _entries = new();
    /// <summary>
    /// Transparent black means nothing fixed has been written yet. Tick compares the configured
    /// color against this to decide whether to repaint.
    /// </summary>
    private static Color _fixedApplied = new Color(0f, 0f, 0f, 0f);

    /// <summary>
    /// Hidden, inactive copy that survives scene loads. Every gate's clone is instantiated from it.
    /// </summary>
    private static GameObject? _runeTemplate;
    /// <summary>
    /// Local scale of the source FX node, multiplied by Plugin.RuneScale for each clone.
    /// </summary>
    private static Vector3 _runeTemplateScale = Vector3.one;
    /// <summary>
    /// Time.time before which RuneTemplate will not search again, even after a failed search.
    /// </summary>
    private static float _nextRuneSearch;

    /// <summary>
    /// If the arch is unchanged, this only repositions the FX and retries attaching it. If the arch
    /// is different, the old clone is destroyed first. The new entry is stored even when attaching
    /// fails, so a later call can attach it.
    /// </summary>
    internal static void Apply(PortalRecord record, Structure arch)
    {
        if (record == null || arch == null) return;
        if (_entries.TryGetValue(record, out var entry))
        {
            if (entry.Arch == arch)
            {
                PositionRuneFx(entry, arch);
                if (entry.RuneFx == null) AttachRuneFx(record, entry, arch);
                return;
            }
            // The record now points at a different arch, so the old clone and cached targets are
            // discarded.
            RemoveEntry(record, entry);
        }
        var e = new Entry { Arch = arch };
        var fx = AttachRuneFx(record, e, arch) ? "rune fx attached" : "no rune fx yet";
        _entries[record] = e;
        Plugin.Log.LogInfo($"[Portals][visual] applied {record.Name}: {fx}");
    }

    internal static void Remove(PortalRecord record)
    {
        if (record == null) return;
        if (!_entries.TryGetValue(record, out var entry)) return;
        RemoveEntry(record, entry);
        Plugin.Log.LogInfo($"[Portals][visual] removed {record.Name}");
    }

    internal static void Clear()
    {
        if (_entries.Count == 0) return;
        // Iterates over a copy of the keys because Remove deletes from _entries during the loop.
        foreach (var record in new List<PortalRecord>(_entries.Keys)) Remove(record);
        _entries.Clear();
    }

    /// <summary>
    /// Applies visuals for every loaded arch that the registry maps to a record. Entries for arches
    /// missing from the list are left as they are. A failure on one arch is logged and does not
    /// stop the rest.
    /// </summary>
    internal static void ApplyAll(PortalRegistry registry)
    {
        if (registry == null) return;
        var list = ArchTargeting.Loaded;
        if (list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var arch = list[i];
            if (arch == null) continue;
            try
            {
                if (registry.TryFindByArch(arch, out var record)) Apply(record, arch);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Portals][visual] apply failed: {ex.Message}");
            }
        }
    }

    // Clones the captured template, unparented, scaled and placed at the arch, and tints it.
    private static bool AttachRuneFx(PortalRecord record, Entry entry, Structure arch)
    {
        // Makes repeated calls harmless once a clone exists.
        if (entry.RuneFx != null) return true;
        var template = RuneTemplate();
        if (template == null) return false;
        try
        {
            var clone = UnityEngine.Object.Instantiate(template);
            // The clone sits at the scene root and does not follow the arch, so PositionRuneFx
            // must set its position explicitly.
            clone.transform.SetParent(null, true);
            // For example, a template scale of (1,1,1) with RuneScale 2 gives a clone scale of
            // (2,2,2).
            clone.transform.localScale = _runeTemplateScale * Plugin.RuneScale;
            // The template is stored inactive, so every clone starts inactive and must be switched
            // on.
            clone.SetActive(true);
            entry.RuneFx = clone;
            // Targets must be collected before ApplyColor runs, otherwise the first tint would
            // reach nothing. The current color keeps a new rainbow clone in step with the others.
            CollectColorTargets(entry, clone);
            ApplyColor(entry, CurrentColor());
            PositionRuneFx(entry, arch);
            Plugin.Log.LogInfo($"[Portals][visual] rune fx attached to {record.Name}");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Portals][visual] rune fx attach failed: {ex.Message}");
            return false;
        }
    }

    private static void PositionRuneFx(Entry entry, Structure arch)
    {
        // The position is copied once here. It updates again only when Apply runs for the same
        // arch.
        if (entry.RuneFx == null || arch == null) return;
        try
        {
            entry.RuneFx.transform.position = arch.transform.position;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Portals][visual] rune fx reposition failed: {ex.Message}");
        }
    }

    private static Color CurrentColor()
    {
        if (Plugin.RuneRainbow)
            return Color.HSVToRGB(Mathf.Repeat(Time.time * RainbowSpeed, 1f), 1f, 1f);
        return Plugin.RuneColor;
    }

    private static void CollectColorTargets(Entry entry, GameObject clone)
    {
        // Clearing first means a second collection does not duplicate targets.
        entry.Effects.Clear();
        entry.Lights.Clear();
        try
        {
            // Passing true includes inactive children, so parts of the FX that are switched off
            // are tinted too.
            var effects = clone.GetComponentsInChildren<VisualEffect>(true);
            if (effects != null)
            {
                foreach (var effect in effects)
                {
                    if (effect != null) entry.Effects.Add(effect);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Portals][visual] vfx collect failed: {ex.Message}");
        }
        try
        {
            var lights = clone.GetComponentsInChildren<Light>(true);
            if (lights != null)
            {
                foreach (var light in lights)
                {
                    if (light != null) entry.Lights.Add(light);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Portals][visual] light collect failed: {ex.Message}");
        }
    }

    private static void ApplyColor(Entry entry, Color color)
    {
        var value = new Vector4(color.r, color.g, color.b, color.a);
        for (int i = 0; i < entry.Effects.Count; i++)
        {
            var effect = entry.Effects[i];
            if (effect == null) continue;
            try
            {
                // Each effect and light has its own try block, so one component that throws does
                // not stop the rest from being tinted.
                if (effect.HasVector4(VfxColorProperty)) effect.SetVector4(VfxColorProperty, value);
            }
            catch { }
        }
        for (int i = 0; i < entry.Lights.Count; i++)
        {
            var light = entry.Lights[i];
            if (light == null) continue;
            try
            {
                light.color = color;
            }
            catch { }
        }
    }

    // Called every frame: a fixed color is written only when it changes, the rainbow always.
    internal static void Tick()
    {
        if (_entries.Count == 0) return;
        if (!Plugin.RuneRainbow)
        {
            var fixedColor = Plugin.RuneColor;
            // A fixed color is pushed to every entry only when the configured value differs from
            // the last one written.
            if (fixedColor == _fixedApplied) return;
            _fixedApplied = fixedColor;
            foreach (var entry in _entries.Values) ApplyColor(entry, fixedColor);
            return;
        }
        // Resetting the sentinel ensures that switching from rainbow back to a fixed color
        // repaints, even if that color has not changed.
        _fixedApplied = new Color(0f, 0f, 0f, 0f);
        var color = CurrentColor();
        foreach (var entry in _entries.Values) ApplyColor(entry, color);
    }

    // Captures the rune glyph FX of a resident runestone once, searching at most every ten seconds.
    private static GameObject? RuneTemplate()
    {
        if (_runeTemplate != null) return _runeTemplate;
        if (Time.time < _nextRuneSearch) return null;
        // The next search time is set before searching, so both failed and throwing searches wait
        // ten seconds before retrying.
        _nextRuneSearch = Time.time + 10f;
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects, not only active scene instances.
            var structures = Resources.FindObjectsOfTypeAll<Structure>();
            if (structures == null) return null;
            foreach (var structure in structures)
            {
                if (structure == null) continue;
                string name;
                try
                {
                    name = structure.gameObject.name;
                }
                catch
                {
                    continue;
                }
                // Skips names without "Runestone" (case-insensitive) and any instantiated copy,
                // which Unity names with "(Clone)".
                if (name == null
                    || name.IndexOf("Runestone", StringComparison.OrdinalIgnoreCase) < 0
                    || name.IndexOf("(Clone)", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }
                Transform? fx;
                try
                {
                    fx = structure.transform.Find("FX/VFXRunestone");
                }
                catch
                {
                    fx = null;
                }
                if (fx == null) continue;
                // The copy is deactivated and kept across scene loads, so it outlives the
                // runestone it came from and never shows on its own.
                var template = UnityEngine.Object.Instantiate(fx.gameObject);
                template.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(template);
                _runeTemplate = template;
                try
                {
                    _runeTemplateScale = fx.localScale;
                }
                catch
                {
                    _runeTemplateScale = Vector3.one;
                }
                Plugin.Log.LogInfo($"[Portals][visual] rune template captured from '{name}'");
                return _runeTemplate;
            }
            Plugin.Log.LogInfo("[Portals][visual] no resident runestone template found yet");
            return null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Portals][visual] rune template search failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Removes the entry from the dictionary before destroying, so the entry is gone even if
    /// Destroy throws. Unity destroys the clone later, at the end of the frame.
    /// </summary>
    private static void RemoveEntry(PortalRecord record, Entry entry)
    {
        _entries.Remove(record);
        try
        {
            if (entry.RuneFx != null) UnityEngine.Object.Destroy(entry.RuneFx);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Portals][visual] rune fx destroy failed: {ex.Message}");
        }
        entry.RuneFx = null;
        entry.Effects.Clear();
        entry.Lights.Clear();
        entry.Arch = null;
    }
}
