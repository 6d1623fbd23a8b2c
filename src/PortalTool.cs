using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SSSGame;
using UnityEngine;

namespace AskaTeleportation
{
    /// <summary>
    /// Drives portal travel for the local player. It loads the registry once the world
    /// is up and keeps arches attuned. On a slow clock it syncs the portals. It carries
    /// the player through a gate to that gate's destination.
    ///
    /// The pending destination-picker request is static. Any copy of the tool can queue
    /// it, and whichever copy is running can open it. Player, engine and travel state
    /// stay per-instance.
    /// </summary>
    public class PortalTool : MonoBehaviour
    {
        private Character _character;
        private TeleportEngine _engine;
        private bool _loaded;
        private bool _swept;
        private float _nextPendingDrain;

        // Pending attunements and the portal sync run on this slow clock.
        private const float PendingDrainSeconds = 2f;

        // The portal the player is near, and the side of it they were last seen on.
        private PortalRecord _nearby;
        private int _side;

        // The portal the player just arrived at. While this is set, nothing
        // teleports them: it clears only once they have walked clear of it.
        private PortalRecord _arrival;

        // A gate waiting for the destination picker. Process-static for the reason above.
        private static PortalRecord _pendingDestination;
        private static int _pendingFrame;

        /// <summary>
        /// How far in front of the destination gate the player lands. The distance is
        /// measured along the gate's forward direction.
        /// </summary>
        private const float ExitDistance = 1.5f;

        /// <summary>Dot products this close to zero are treated as standing <i>on</i> the
        /// gate's plane, so a hover over the line does not nominate a travel.</summary>
        private const float PlaneEpsilon = 0.01f;

        /// <summary>
        /// The local player, as resolved by this tool.
        /// </summary>
        internal static Character LocalCharacter { get; private set; }

        /// <summary>
        /// The portal the player is currently near.
        /// </summary>
        internal PortalRecord NearbyPortal => _nearby;

        private void Start()
        {
            _character = GetComponentInParent<Character>();
            LocalCharacter = _character;
            _engine = GetComponent<TeleportEngine>();
            if (_character == null)
                Plugin.Log.LogWarning("PortalTool: Character not resolved in Start; will retry each frame.");
        }

        private void Update()
        {
            try
            {
                // Load the registry once the world is up.
                if (!_loaded)
                {
                    // Until the registry loads, no other work runs, including the picker, visuals
                    // and travel.
                    if (PortalRegistry.TryLoad())
                    {
                        _loaded = true;
                        // Requests and open dialogs from a previous world are dropped so they
                        // cannot act on records of the newly loaded one.
                        _pendingDestination = null;
                        _pendingFrame = 0;
                        ArchConfirmDialog.Reset();
                        DestinationDialog.Reset();
                        // The portal visuals must not inherit a world's leftovers across a
                        // save switch. Each step is isolated: a failure in one must
                        // not cost the other its first pass.
                        try { PortalVisuals.Clear(); }
                        catch (Exception e) { Plugin.Log.LogWarning($"[Portals][visual] clear on load failed: {e.Message}"); }
                        try { PortalVisuals.ApplyAll(PortalRegistry.Current); }
                        catch (Exception e) { Plugin.Log.LogWarning($"[Portals][visual] apply on load failed: {e.Message}"); }
                    }
                    return;
                }
                // Lookup is retried every frame until both the character and the engine exist;
                // sweep and travel wait for them.
                if (_character == null)
                {
                    _character = GetComponentInParent<Character>();
                    if (_character == null) return;
                    LocalCharacter = _character;
                }
                if (_engine == null)
                {
                    _engine = GetComponent<TeleportEngine>();
                    if (_engine == null) return;
                }

                // One sweep over whatever the world has loaded right now, then the
                // slow clock below keeps the attunement current.
                if (!_swept)
                {
                    // The flag is set before the sweep, so an exception inside it does not cause a
                    // resweep every frame.
                    _swept = true;
                    SweepArches();
                }

                // The clock starts at zero, so the first drain and sync run on the first ready
                // frame.
                if (Time.time >= _nextPendingDrain)
                {
                    _nextPendingDrain = Time.time + PendingDrainSeconds;
                    DrainPending();
                    // Only sync while the engine is idle.
                    if (_engine.IsIdle)
                    {
                        SyncPortals();
                        try { PortalVisuals.ApplyAll(PortalRegistry.Current); }
                        catch (Exception e) { Plugin.Log.LogWarning($"[Portals][visual] apply on tick failed: {e.Message}"); }
                    }
                }

                // Every frame, before any early-out.
                PortalVisuals.Tick();
                DestinationDialog.Tick();

                // Dead or knocked-down players neither travel nor open a pending picker, so the
                // request waits until they recover.
                if (_character.IsDead || _character.IsKnockedDown()) return;
                // A mounted rider does not travel through portals.
                if (_character.MountedObject != null) return;

                if (_pendingDestination != null && TryOpenPendingDestination()) return;

                TrackTravel();
            }
            catch (Exception e) { Plugin.Log.LogError($"PortalTool flow error: {e}"); }
        }

        /// <summary>
        /// Try to inject every loaded arch once. Arches that are not ready yet are queued
        /// for a later retry. An arch is not ready when its source is missing or it is
        /// not built.
        /// </summary>
        private void SweepArches()
        {
            try
            {
                var arches = ArchTargeting.FindArches();
                for (int i = 0; i < arches.Count; i++)
                {
                    Structure arch = arches[i];
                    if (arch == null) continue;
                    ArchTargeting.NoteLoaded(arch);
                    // Already-injected arches are skipped.
                    if (ArchInteraction.IsInjected(arch)) continue;
                    // Only these two outcomes are worth retrying; any other failure is dropped and
                    // the sweep never revisits that arch.
                    if (!ArchInteraction.TryInject(arch, out string outcome)
                        && (outcome == "source-missing" || outcome == "not-built"))
                        ArchInteraction.Pending.Add(arch);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Portals][attune] arch sweep failed: {e.Message}"); }
        }

        /// <summary>
        /// Make one attempt at every pending arch. An entry leaves once it is
        /// injected or gone.
        /// </summary>
        private void DrainPending()
        {
            try
            {
                var pending = ArchInteraction.Pending;
                // Iterating backwards keeps the indices valid while entries are removed.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    Structure arch = pending[i];
                    if (arch == null || ArchInteraction.IsInjected(arch)
                        || ArchInteraction.TryInject(arch, out _))
                        pending.RemoveAt(i);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Portals][attune] pending drain failed: {e.Message}"); }
        }

        /// <summary>
        /// Sync the registry against the loaded arches, from the player's position.
        /// </summary>
        private void SyncPortals()
        {
            PortalRegistry registry = PortalRegistry.Current;
            if (registry == null) return;
            Vector3 player;
            try { player = _character.transform.position; }
            catch (Exception e) { Plugin.Log.LogWarning($"[Portals][sync] player position read failed: {e.Message}"); return; }
            registry.Sync(ArchTargeting.Loaded, player);
        }

        /// <summary>
        /// Detect the player stepping through a nearby gate. The player must be within
        /// <see cref="Plugin.ProximityRadius"/> of the gate's centre in the horizontal
        /// plane and switch from one side of its facing line to the other. A gate the
        /// player just arrived at sends them nowhere until they have left its radius.
        /// </summary>
        private void TrackTravel()
        {
            PortalRegistry registry = PortalRegistry.Current;
            if (registry == null) return;
            Vector3 player;
            try { player = _character.transform.position; }
            catch (Exception e) { Plugin.Log.LogWarning($"[Portals][travel] player position read failed: {e.Message}"); return; }
            float radius = Plugin.ProximityRadius;

            // Re-arming, before anything else reads the player's position: an
            // arrival only becomes possible again once the player has walked clear
            // of the gate they arrived at. Without this, the nearest gate simply
            // sends you back.
            if (_arrival != null && !WithinRadius(_arrival, player, radius))
            {
                Plugin.Log.LogInfo($"[Portals][travel] re-armed: left {_arrival.Name}");
                _arrival = null;
            }

            PortalRecord current = NearestWithin(registry, player, radius);
            if (current == null)
            {
                _nearby = null;
                _side = 0;
                return;
            }
            // Reference comparison: a record object replaced during a sync counts as a different
            // portal and restarts the crossing.
            if (current != _nearby)
            {
                // A different portal, or a fresh approach: the crossing starts from here.
                _nearby = current;
                _side = 0;
            }

            int side = SideOf(current, player);
            // Standing within PlaneEpsilon of the line gives 0, which keeps the last known side
            // untouched, so hovering over the line neither counts as a crossing nor resets it.
            if (side == 0) return;
            // The first side reading after approaching only records where the player stands; a
            // crossing needs a later reading with the opposite sign, so walking up to a gate never
            // sends the player.
            if (_side == 0) { _side = side; return; }   // first read after arriving
            if (side == _side) return;

            int previous = _side;
            _side = side;
            Plugin.Log.LogInfo($"[Portals][travel] crossed {current.Name} ({previous} -> {side})");
            // The side is still updated here, so a player who crosses back and forth near the
            // arrival gate keeps a fresh reference and travels from the next real crossing once
            // re-armed.
            if (_arrival != null) return;   // fresh off the gate: a crossing back, too soon

            Travel(current);
        }

        /// <summary>
        /// Carry the player from one portal to the one set as its destination.
        /// The player lands in front of the destination gate.
        /// </summary>
        private void Travel(PortalRecord current)
        {
            PortalRegistry registry = PortalRegistry.Current;
            if (registry == null || current == null) return;

            // A lone portal leads back to itself.
            if (registry.Portals.Count == 1) { TravelTo(current, current); return; }

            if (registry.TryGetDestination(current, out PortalRecord target)) { TravelTo(current, target); return; }

            ArchUsePatch.Toast(Strings.Get(Strings.ToastNoDestination), NotificationType.Warning);
            Plugin.Log.LogInfo($"[Portals][travel] no destination from {current.Name}");
        }

        private void TravelTo(PortalRecord current, PortalRecord target)
        {
            PortalRegistry registry = PortalRegistry.Current;
            if (registry == null || current == null || target == null) return;
            // Only one travel at a time: the engine must be idle.
            if (!_engine.IsIdle) return;

            // The landing spot is ExitDistance along the gate's horizontal forward direction at
            // the gate's height. For example, a gate at (10, 5, 20) facing (0, 0, 1) lands the
            // player at (10, 5, 21.5).
            Vector3 spot = new Vector3(
                target.X + target.ForwardX * ExitDistance,
                target.Y,
                target.Z + target.ForwardZ * ExitDistance);
            // The facing is flattened to the horizontal plane, so any vertical tilt of the gate
            // does not turn the player.
            Vector3 facing = new Vector3(target.ForwardX, 0f, target.ForwardZ);

            if (!_engine.Request(spot, facing))
            {
                float left = _engine.CooldownRemaining;
                if (left > 0f)
                    Plugin.Log.LogInfo($"[Portals][travel] {current.Name} -> {target.Name} refused: " +
                                       $"teleport cooldown, {left:F2}s left");
                else
                    Plugin.Log.LogWarning($"[Portals][travel] {current.Name} -> {target.Name} refused: " +
                                          $"the engine would not start (no PlayerDrive)");
                // The settling notice is shown only for waits of a second or more, or when the
                // engine refused with no cooldown; short waits are only logged, so a brief
                // cooldown does not produce a notice.
                if (left >= 1f || left <= 0f)
                    ArchUsePatch.Toast(Strings.Get(Strings.ToastSettling), NotificationType.Warning);
                return;
            }

            registry.RecordTrip(current, target);
            // Setting the arrival gate blocks further travel until the player leaves its radius,
            // and clearing the nearby portal and side makes the next read start a fresh approach.
            _arrival = target;
            _nearby = null;
            _side = 0;

            Toast(Strings.Get(Strings.ToastTraveled, target.Name));
            Plugin.Log.LogInfo($"[Portals][travel] {current.Name} -> {target.Name}");
        }

        /// <summary>
        /// Ask for the destination picker of a given gate to be opened on a later frame.
        /// </summary>
        internal static void RequestDestinationDialog(PortalRecord record)
        {
            if (record == null) return;
            // Only one request is held: a newer request replaces an older one that has not opened
            // yet.
            _pendingDestination = record;
            _pendingFrame = Time.frameCount;
        }

        /// <summary>
        /// Open the destination picker once the requesting frame has passed. The engine
        /// must be idle and no dialog may be open. Returns false while the request is
        /// still waiting, and true once it has been consumed.
        /// </summary>
        private bool TryOpenPendingDestination()
        {
            // The picker never opens on the frame that requested it, only on a later one.
            if (Time.frameCount == _pendingFrame) return false;
            // While blocked, the request stays queued and is retried every frame, and Update
            // returns early, so travel is not tracked until it is consumed.
            if (!_engine.IsIdle || ArchConfirmDialog.IsOpen || DestinationDialog.IsOpen) return false;

            PortalRecord from = _pendingDestination;
            // The request is cleared before anything can fail, so a broken registry or a failed
            // open can never cause a retry on every frame.
            _pendingDestination = null;
            PortalRegistry registry = PortalRegistry.Current;
            if (registry == null || from == null) return true;

            var options = new List<PortalRecord>();
            foreach (PortalRecord rec in registry.Portals)
                if (rec != null && rec != from) options.Add(rec);
            // The list holds every portal except the source. With no other portal, the request is
            // dropped silently.
            if (options.Count == 0) return true;   // a lone portal has nowhere to lead

            // The current destination may be missing; then the picker opens with no preselection.
            registry.TryGetDestination(from, out PortalRecord current);

            if (!DestinationDialog.TryOpen(from, options, current, picked =>
            {
                registry.SetDestination(from, picked);
                Toast(Strings.Get(Strings.ToastNowLeadsTo, from.Name, picked.Name));
            }))
            {
                Plugin.Log.LogError($"[Portals][destination] the destination window would not open for {from.Name}.");
                ArchUsePatch.Toast(Strings.Get(Strings.ToastWindowFailed), NotificationType.Warning);
            }
            return true;
        }

        /// <summary>The closest portal within the capture radius. Distance is measured to
        /// the gate's centre in the horizontal plane, and height is ignored.</summary>
        private static PortalRecord NearestWithin(PortalRegistry registry, Vector3 player, float radius)
        {
            PortalRecord best = null;
            // Starting at radius squared means a portal exactly on the rim still counts. A later
            // portal at an equal distance replaces an earlier one, so ties go to the last in the
            // list.
            float bestSq = radius * radius;
            foreach (PortalRecord rec in registry.Portals)
            {
                if (rec == null) continue;
                float dx = player.x - rec.X;
                float dz = player.z - rec.Z;
                float sq = dx * dx + dz * dz;
                if (sq > bestSq) continue;
                bestSq = sq;
                best = rec;
            }
            return best;
        }

        /// <summary>The same plane disc as <see cref="NearestWithin"/>, for one known
        /// portal: have you walked clear of this gate yet?</summary>
        private static bool WithinRadius(PortalRecord rec, Vector3 player, float radius)
        {
            float dx = player.x - rec.X;
            float dz = player.z - rec.Z;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>Which side of the gate's facing line the player stands on: +1 ahead of it,
        /// -1 behind, 0 essentially on it.</summary>
        private static int SideOf(PortalRecord rec, Vector3 player)
        {
            float dx = player.x - rec.X;
            float dz = player.z - rec.Z;
            // This is the dot product with the forward direction in the horizontal plane. The sign
            // says which side of the line through the gate centre the player is on, and its size
            // is the distance only if forward has unit length.
            float along = dx * rec.ForwardX + dz * rec.ForwardZ;
            if (along > PlaneEpsilon) return 1;
            if (along < -PlaneEpsilon) return -1;
            return 0;
        }

        private void Toast(string message)
        {
            try
            {
                string text = message;
                // The message is copied to a local because the call takes it by reference.
                NotificationMenu.Display(NotificationType.Notice, ref text, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"PortalTool notify failed: {e.Message}"); }
        }
    }
}
