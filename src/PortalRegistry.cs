/*
 * Keeps the per-session list of attuned portals, matches live arch structures to those records,
 * and persists every change through PortalStore. TryLoad must run first: it resolves the session
 * id, loads and repairs the file, then publishes the instance through Current. A record is matched
 * to an arch by unique id; a record with no id is matched by position within half a unit, and that
 * match can fill in its id. Gates point at each other by AttunedOrder numbers, so every removal
 * path clears destinations aimed at the removed number. Sync reconciles the stored list with the
 * streamed-in arches, updating moved or renamed records and dropping dismantled or repeatedly
 * missing ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AskaTeleportation;

internal sealed class PortalRegistry
{
    /// <summary>
    /// Distance in world units within which a record that has no id is taken as the same arch; only
    /// position back-fill uses it.
    /// </summary>
    private const float MatchRadius = 0.5f;
    /// <summary>
    /// Position drift beyond this counts as a move worth saving, so smaller float jitter does not
    /// trigger a save.
    /// </summary>
    private const float MoveEpsilon = 0.05f;
    /// <summary>
    /// Tolerance on each stored opening-axis component before a record counts as turned.
    /// </summary>
    private const float AxisEpsilon = 0.001f;
    /// <summary>
    /// Only records within this horizontal distance of the player can build up misses in Sync.
    /// </summary>
    private const float DismantleCheckRadius = 25f;
    /// <summary>
    /// A nearby record must be absent for this many consecutive syncs before it is dropped, so the
    /// third miss removes it.
    /// </summary>
    private const int MissingTicksToDrop = 3;

    private readonly RegistryFile _file;

    /// <summary>
    /// Set by TryLoad and stays null until a session id can be resolved.
    /// </summary>
    internal static PortalRegistry? Current { get; private set; }

    /// <summary>
    /// Consecutive-miss counter per record, keyed by reference; it lives only in memory, so it
    /// starts from zero again after a reload.
    /// </summary>
    private readonly Dictionary<PortalRecord, int> _missCounts = new();

    private PortalRegistry(RegistryFile file) => _file = file;

    internal IReadOnlyList<PortalRecord> Portals => _file.Portals;

    internal int LastTravelledTo => _file.LastTravelledTo;

    internal int LastCameFrom => _file.LastCameFrom;

    /// <summary>
    /// Returns false and leaves Current unchanged when no session id is available. Repairs made by
    /// Validate are saved at once so the file on disk matches memory.
    /// </summary>
    internal static bool TryLoad()
    {
        if (!SessionIdentity.TryGetSessionId(out var sessionId)) return false;

        var file = PortalStore.Load(sessionId);
        var repaired = Validate(file);
        Current = new PortalRegistry(file);
        Plugin.Log.LogInfo($"[Portals][store] loaded {file.Portals.Count} portals for {sessionId}");
        if (repaired) Current.Save();
        return true;
    }

    /// <summary>
    /// Returns true when anything changed, which tells TryLoad to save.
    /// </summary>
    private static bool Validate(RegistryFile file)
    {
        var repaired = false;
        var portals = file.Portals;

        // An entry that is not a JSON object deserializes to null; nothing in it is
        // recoverable, so it goes rather than survive as an invisible hole.
        for (var i = portals.Count - 1; i >= 0; i--)
        {
            if (portals[i] is not null) continue;
            portals.RemoveAt(i);
            Plugin.Log.LogWarning("[Portals][store] dropped an empty portal entry");
            repaired = true;
        }

        // Attune builds the next number off the maximum over the whole list, so
        // a collision means hand-editing; a destination would then resolve to
        // whichever duplicate comes first.
        var maxOrder = 0;
        foreach (var portal in portals)
        {
            if (portal.AttunedOrder > maxOrder) maxOrder = portal.AttunedOrder;
        }

        // The first holder of a number keeps it, and each later duplicate gets the next number
        // above the maximum: with orders 2, 2, 5 the second 2 becomes 6. The new number goes into
        // seen so the destination check below treats it as existing.
        var seen = new HashSet<int>();
        foreach (var portal in portals)
        {
            if (seen.Add(portal.AttunedOrder)) continue;

            var fresh = ++maxOrder;
            Plugin.Log.LogWarning($"[Portals][store] {portal.Name} shares AttunedOrder {portal.AttunedOrder} with an earlier portal; renumbered to {fresh}");
            portal.AttunedOrder = fresh;
            seen.Add(fresh);
            repaired = true;
        }

        // A destination survives only if it is positive, is not the portal's own number, and names
        // a number in seen; a self-pointing or dangling destination is reset to 0, meaning unset.
        foreach (var portal in portals)
        {
            if (portal.DestinationOrder <= 0) continue;
            if (portal.DestinationOrder != portal.AttunedOrder && seen.Contains(portal.DestinationOrder)) continue;

            Plugin.Log.LogWarning($"[Portals][store] {portal.Name} points at portal {portal.DestinationOrder}, which no longer exists; destination cleared");
            portal.DestinationOrder = 0;
            repaired = true;
        }

        return repaired;
    }

    /// <summary>
    /// Tries an id lookup first, then falls back to position back-fill when the arch has no id or
    /// no record carries it. It saves only when back-fill actually wrote a new id. If reading the
    /// transform throws, the arch is reported as not found.
    /// </summary>
    internal bool TryFindByArch(SSSGame.Structure arch, out PortalRecord? record)
    {
        record = null;
        if (arch == null) return false;

        var id = ArchTargeting.UniqueIdOf(arch);
        if (id != 0)
        {
            foreach (var candidate in _file.Portals)
            {
                if (candidate.UniqueId != id) continue;
                record = candidate;
                return true;
            }
        }

        Vector3 pos;
        try { pos = arch.transform.position; }
        catch { return false; }

        if (TryBackfillByPosition(pos, id, out record))
        {
            if (id != 0) Save();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Considers only records that still have no id, taking the first one in list order within
    /// MatchRadius. With id 0 it matches without writing anything, so an arch without an id is
    /// matched by position every time.
    /// </summary>
    private bool TryBackfillByPosition(Vector3 pos, int id, out PortalRecord? record)
    {
        foreach (var candidate in _file.Portals)
        {
            if (candidate.UniqueId != 0) continue;
            if (Vector3.Distance(new Vector3(candidate.X, candidate.Y, candidate.Z), pos) > MatchRadius) continue;

            record = candidate;
            if (id != 0)
            {
                candidate.UniqueId = id;
                Plugin.Log.LogInfo($"[Portals][sync] back-filled id {id} onto {candidate.Name}");
            }
            return true;
        }
        record = null;
        return false;
    }

    /// <summary>
    /// The new order is one above the highest existing order: orders 1 and 3 give 4, and an empty
    /// list gives 1. Gaps below the maximum are not refilled.
    /// </summary>
    internal PortalRecord Attune(ArchSnapshot snapshot)
    {
        var maxOrder = 1;
        foreach (var existing in _file.Portals)
        {
            if (existing.AttunedOrder >= maxOrder) maxOrder = existing.AttunedOrder + 1;
        }

        // A null or empty arch name falls back to "Portal" plus the new order, for example "Portal
        // 4".
        var archName = snapshot.Name ?? "";
        var name  = string.IsNullOrEmpty(archName) ? $"Portal {maxOrder}" : archName;
        Plugin.Log.LogInfo($"[Portals][name] attuning arch id {snapshot.UniqueId} as '{name}' (arch name '{archName}')");
        var record = new PortalRecord
        {
            Name          = name,
            UniqueId      = snapshot.UniqueId,
            X             = snapshot.Position.x,
            Y             = snapshot.Position.y,
            Z             = snapshot.Position.z,
            ForwardX      = snapshot.OpeningAxis.x,
            ForwardZ      = snapshot.OpeningAxis.z,
            Island        = "",
            AttunedOrder  = maxOrder
        };

        // Saved immediately, so the new record is on disk before the caller uses it.
        _file.Portals.Add(record);
        Save();
        return record;
    }

    /// <summary>
    /// Returns null when the arch cannot be snapshotted. If applying the visual fails, the failure
    /// is only logged, and the record stays attuned and saved.
    /// </summary>
    internal PortalRecord? Attune(SSSGame.Structure arch)
    {
        if (!ArchTargeting.TrySnapshot(arch, out var snapshot))
        {
            Plugin.Log.LogWarning("[Portals][attune] attune refused: the arch could not be read");
            return null;
        }

        var record = Attune(snapshot);

        try { PortalVisuals.Apply(record, arch); }
        catch (Exception e) { Plugin.Log.LogWarning($"[Portals][visual] apply on attune failed: {e.Message}"); }

        return record;
    }

    /// <summary>
    /// Stores the target's order number rather than a reference, so TryGetDestination resolves the
    /// link again on each call.
    /// </summary>
    internal void SetDestination(PortalRecord from, PortalRecord to)
    {
        if (from is null || to is null) return;
        from.DestinationOrder = to.AttunedOrder;
        Save();
        Plugin.Log.LogInfo($"[Portals][destination] {from.Name} -> {to.Name}");
    }

    // A gate only takes the player when its destination still names a living
    // portal; an order that matches nothing is inert, the same as unset.
    internal bool TryGetDestination(PortalRecord? current, out PortalRecord? destination)
    {
        destination = null;
        if (current == null || current.DestinationOrder <= 0) return false;

        // Returns the first other record carrying the wanted order, so a portal never resolves to
        // itself.
        foreach (var candidate in _file.Portals)
        {
            if (candidate != null && candidate != current && candidate.AttunedOrder == current.DestinationOrder)
            {
                destination = candidate;
                return true;
            }
        }
        return false;
    }

    // Destinations are numbers, so a portal that goes rather than being
    // repointed leaves every gate aimed at it without a destination.
    private void ClearDestinationsTo(int order)
    {
        // A non-positive order is never a valid target, so there is nothing to clear.
        if (order <= 0) return;
        foreach (var record in _file.Portals)
        {
            if (record != null && record.DestinationOrder == order) record.DestinationOrder = 0;
        }
    }

    internal void RecordTrip(PortalRecord from, PortalRecord to)
    {
        // The last trip is stored as order numbers, the same scheme destinations use.
        if (from == null || to == null) return;
        _file.LastCameFrom = from.AttunedOrder;
        _file.LastTravelledTo = to.AttunedOrder;
        Save();
    }

    internal void Save() => PortalStore.Save(_file);

    internal bool Drop(PortalRecord record)
    {
        if (record is null) return false;
        // The visual is removed before the list check, so removal is attempted even for a record
        // no longer in the list; destinations are cleared and the file saved only when a record
        // was actually removed.
        try { PortalVisuals.Remove(record); }
        catch (Exception e) { Plugin.Log.LogWarning($"[Portals][visual] remove on drop failed: {e.Message}"); }

        var removed = _file.Portals.Remove(record);
        if (removed)
        {
            ClearDestinationsTo(record.AttunedOrder);
            Save();
        }
        return removed;
    }

    /// <summary>
    /// Takes the arches currently loaded and the player's position, and prunes destroyed entries
    /// from the caller's list in place.
    /// </summary>
    internal void Sync(List<SSSGame.Structure> loaded, Vector3 player)
    {
        if (loaded is null) return;

        // Unity's fake-null: a Structure from the loaded-and-streamed list can
        // still be C#-non-null but destroyed; _uniqueId then throws through the
        // Il2Cpp bridge.
        for (var i = loaded.Count - 1; i >= 0; i--)
        {
            if (loaded[i] == null) loaded.RemoveAt(i);
        }

        var changed = false;
        var seen    = new HashSet<PortalRecord>();

        for (var i = 0; i < loaded.Count; i++)
        {
            var arch = loaded[i];

            int    id;
            bool   dismantled;
            Vector3 pos;
            Vector3 axis;
            string  liveName;
            try
            {
                // All reads from the arch sit in one try, so a failure on any of them skips only
                // this arch for this pass.
                id        = arch._uniqueId;
                dismantled = arch.Dismantled;
                pos        = arch.transform.position;
                axis       = ArchTargeting.OpeningAxis(arch);
                liveName   = ArchTargeting.NameOf(arch);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Portals][sync] arch read failed: {e.Message}");
                continue;
            }

            ArchTargeting.AnnounceOnce(arch, id);

            PortalRecord? match = null;

            // Arches with id 0 are matched by position alone, as TryFindByArch does, so their
            // records are marked seen rather than dropped as missing.
            if (id != 0)
            {
                foreach (var record in _file.Portals)
                {
                    if (record.UniqueId != id) continue;
                    match = record;
                    break;
                }
            }

            // A save is needed only when back-fill wrote an id; a position-only match for an arch
            // with id 0 changes nothing on disk.
            if (match is null && TryBackfillByPosition(pos, id, out match) && id != 0) changed = true;

            if (match is not null)
            {
                // Marked seen before the dismantle check, and a dismantled record leaves the list
                // here, so the missing-record pass below never visits it.
                seen.Add(match);

                if (dismantled)
                {
                    try { PortalVisuals.Remove(match); }
                    catch (Exception e) { Plugin.Log.LogWarning($"[Portals][visual] remove on dismantle failed: {e.Message}"); }
                    _file.Portals.Remove(match);
                    _missCounts.Remove(match);
                    ClearDestinationsTo(match.AttunedOrder);
                    Plugin.Log.LogInfo($"[Portals][sync] {match.Name} dropped: arch dismantled");
                    changed = true;
                    continue;
                }

                // Position and axis are overwritten together whenever either one exceeds its
                // tolerance.
                var moved = Vector3.Distance(new Vector3(match.X, match.Y, match.Z), pos) > MoveEpsilon;
                var turned = Mathf.Abs(match.ForwardX - axis.x) > AxisEpsilon
                          || Mathf.Abs(match.ForwardZ - axis.z) > AxisEpsilon;
                if (moved || turned)
                {
                    Plugin.Log.LogInfo($"[Portals][sync] {match.Name} moved ({match.X:F1}, {match.Y:F1}, {match.Z:F1}) -> ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})");
                    match.X = pos.x;
                    match.Y = pos.y;
                    match.Z = pos.z;
                    match.ForwardX = axis.x;
                    match.ForwardZ = axis.z;
                    changed = true;
                }

                // An empty live name never overwrites the stored one, so the "Portal N" fallback
                // or an earlier name stays.
                if (!string.IsNullOrEmpty(liveName) && liveName != match.Name)
                {
                    Plugin.Log.LogInfo($"[Portals][sync] {match.Name} renamed to {liveName}");
                    match.Name = liveName;
                    changed = true;
                }
            }
        }

        // Walks backwards so RemoveAt(i) does not shift records that have not been visited yet.
        for (var i = _file.Portals.Count - 1; i >= 0; i--)
        {
            var record = _file.Portals[i];
            if (seen.Contains(record))
            {
                // Any sighting resets the streak, so only consecutive misses count.
                _missCounts[record] = 0;
                continue;
            }

            // An arch missing from the loaded list says nothing on its own: it
            // may simply not be streamed in yet. Only absence *near the player*,
            // for several syncs running, counts as gone.
            var dx = player.x - record.X;
            var dz = player.z - record.Z;
            // Uses squared horizontal distance only, ignoring height, computed in double. With the
            // player 20 units off on both x and z, 800 exceeds 625, so the record is out of range
            // and its counter is reset.
            if (dx * dx + dz * dz > DismantleCheckRadius * (double)DismantleCheckRadius)
            {
                _missCounts[record] = 0;
                continue;
            }

            // A missing key yields 0, so the first nearby miss stores 1, the second 2, and the
            // third reaches MissingTicksToDrop and falls through to removal.
            _missCounts.TryGetValue(record, out var misses);
            misses++;
            if (misses < MissingTicksToDrop)
            {
                _missCounts[record] = misses;
                continue;
            }

            try { PortalVisuals.Remove(record); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Portals][visual] remove on missing failed: {e.Message}"); }

            _file.Portals.RemoveAt(i);
            _missCounts.Remove(record);
            ClearDestinationsTo(record.AttunedOrder);
            Plugin.Log.LogInfo($"[Portals][sync] {record.Name} dropped: arch missing");
            changed = true;
        }

        // One save for the whole pass, and only when something changed.
        if (changed) Save();
    }
}
