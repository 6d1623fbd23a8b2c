/*
 * Arches are recognised by their template name. Structures seen while loading are collected in
 * Loaded. AnnounceOnce logs each live arch a single time. TrySnapshot refuses arches that are
 * dismantled, inactive or still a build site. TryGetAimedStructure maps the player's current pick
 * to a structure through a cached PickingManager. Each accessor catches exceptions and returns a
 * neutral value instead.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.Render;
using UnityEngine;
using BepInEx.Logging;

namespace AskaTeleportation
{
    // Finds arches and takes a snapshot of each: position, opening axis, name
    // and unique id.
    //
    // The name is the structure's custom name first, and GetName() only as the
    // fallback.
    internal static class ArchTargeting
    {
        /// <summary>
        /// The template's name must equal this string exactly.
        /// </summary>
        internal const string ArchTemplateName = "Item_Decoration_IvyArch";

        /// <summary>
        /// NoteLoaded appends to this list without duplicates. Nothing in this class removes
        /// entries from it.
        /// </summary>
        internal static readonly List<Structure> Loaded = new List<Structure>();
        private static readonly List<Structure> _announced = new List<Structure>();
        private static PickingManager _pickingManager;

        internal static void NoteLoaded(Structure arch)
        {
            if (arch == null || !IsArch(arch)) { return; }
            for (int i = 0; i < Loaded.Count; i++)
            {
                if (Loaded[i] == arch) { return; }
            }
            Loaded.Add(arch);
        }

        /// <summary>
        /// The loop runs backwards so that RemoveAt does not skip elements. Entries that Unity now
        /// reports as destroyed are pruned along the way, and an arch already in the list returns
        /// before logging.
        /// </summary>
        internal static void AnnounceOnce(Structure arch, int id)
        {
            for (int i = _announced.Count - 1; i >= 0; i--)
            {
                if (_announced[i] == null) { _announced.RemoveAt(i); continue; }
                if (_announced[i] == arch) { return; }
            }
            _announced.Add(arch);
            Plugin.Log.LogInfo("[Portals][sync] arch id=" + id + " at " + ArchInteraction.PositionText(arch));
        }

        /// <summary>
        /// Returns 0 for a null arch and also when the read throws, so 0 does not tell those cases
        /// apart.
        /// </summary>
        internal static int UniqueIdOf(Structure arch)
        {
            try { return arch != null ? arch._uniqueId : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// A name that is only whitespace counts as missing. When both sources fail, the result is
        /// "" rather than null.
        /// </summary>
        internal static string NameOf(Structure arch)
        {
            if (arch == null) { return ""; }
            try { string custom = arch.GetCustomName(); if (!string.IsNullOrWhiteSpace(custom)) { return custom.Trim(); } }
            catch (Exception ex) { Plugin.Log.LogWarning("[Portals] GetCustomName failed: " + ex.Message); }
            try { string name = arch.GetName(); if (!string.IsNullOrWhiteSpace(name)) { return name.Trim(); } }
            catch (Exception ex) { Plugin.Log.LogWarning("[Portals] GetName failed: " + ex.Message); }
            return "";
        }

        /// <summary>
        /// A non-null buildSite is read as "still being built". If reading it fails, the arch is
        /// treated as built.
        /// </summary>
        internal static bool IsUnderConstruction(Structure arch)
        {
            try { return arch != null && arch.buildSite != null; }
            catch (Exception ex) { Plugin.Log.LogWarning("[Portals] buildSite read failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Every refusal or failure leaves the snapshot as default(ArchSnapshot).
        /// </summary>
        internal static bool TrySnapshot(Structure arch, out ArchSnapshot snapshot)
        {
            snapshot = default(ArchSnapshot);
            if (arch == null) { return false; }
            try
            {
                if (arch.Dismantled || !arch.IsActive) { return false; }
                // Arches still under construction are skipped.
                if (IsUnderConstruction(arch)) { return false; }

                Vector3 position = arch.transform.position;
                snapshot = new ArchSnapshot(position, OpeningAxis(arch), NameOf(arch), UniqueIdOf(arch));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Portals] arch snapshot failed: " + ex.Message);
                snapshot = default(ArchSnapshot);
                return false;
            }
        }

        /// <summary>
        /// Any exception while reading the template counts as "not an arch".
        /// </summary>
        internal static bool IsArch(Structure s)
        {
            try
            {
                return s != null
                    && s.Template != null
                    && s.Template.name == ArchTemplateName;
            }
            catch { return false; }
        }

        // Resolves the structure behind the PickingManager's current selection.
        internal static bool TryGetAimedStructure(out Structure s)
        {
            // The lookups run in order: a StructureInteraction in the parents, then one in the
            // children (inactive ones included) and its GetStructure(), and finally a Structure
            // component in the parents.
            s = null;
            try
            {
                PickingManager pm = GetPickingManager();
                if (pm == null) { return false; }
                Pickable sel = pm.SelectedPickable;
                if (sel == null) { return false; }

                GameObject go = sel.gameObject;
                if (go == null) { return false; }

                StructureInteraction si = go.GetComponentInParent<StructureInteraction>();
                if (si == null) { si = go.GetComponentInChildren<StructureInteraction>(true); }
                if (si != null) { s = si.GetStructure(); }
                if (s == null) { s = go.GetComponentInParent<Structure>(); }

                return s != null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Portals] TryGetAimedStructure failed: " + ex.Message);
                s = null;
                return false;
            }
        }

        /// <summary>
        /// Unity's FindObjectsOfType leaves out inactive objects. The method returns an empty list,
        /// never null, when the search fails.
        /// </summary>
        internal static List<Structure> FindArches()
        {
            var result = new List<Structure>();
            try
            {
                Il2CppArrayBase<Structure> all = UnityEngine.Object.FindObjectsOfType<Structure>();
                if (all == null) { return result; }
                foreach (Structure s in all)
                {
                    if (IsArch(s)) { result.Add(s); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Portals] FindArches failed: " + ex.Message); }
            return result;
        }

        /// <summary>
        /// The forward vector is flattened to the horizontal plane. For example, (0.6, 0.8, 0)
        /// becomes (0.6, 0, 0) and then normalises to (1, 0, 0). An arch whose forward points
        /// straight up flattens to zero length, fails the 0.0001 test and gets Vector3.forward.
        /// </summary>
        internal static Vector3 OpeningAxis(Structure arch)
        {
            try
            {
                Vector3 forward = arch.transform.forward;
                forward.y = 0f;
                return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Portals] OpeningAxis failed: " + ex.Message);
                return Vector3.forward;
            }
        }

        private static PickingManager GetPickingManager()
        {
            // Unity's == treats a destroyed object as null, so the manager is searched for again
            // after the cached one goes away.
            if (_pickingManager == null) { _pickingManager = UnityEngine.Object.FindObjectOfType<PickingManager>(); }
            return _pickingManager;
        }
    }
}
