// Bifrost - TeleportEngine - a short airborne flow per destination:
// lift to a fixed safe height on request, wait while the destination chunk resolves,
// sample the actual ground (terrain or placed floor) via a downward raycast, then drop
// onto the sampled ground. All work runs inside our own Update on the local player.
using System;
using SSSGame;
using SSSGame.Controllers;
using UnityEngine;

namespace AskaTeleportation
{
    /// <summary>
    /// Runs one teleport at a time as a small state machine driven from Update: Request lifts the
    /// player above the destination and enters ARRIVING, UpdateArriving waits for terrain under the
    /// target or a timeout, then UpdateSettling samples the ground, drops the player onto it and
    /// returns to IDLE. Each state step runs on its own frame, so a cycle always spans at least two
    /// frames after Request.
    /// </summary>
    public class TeleportEngine : MonoBehaviour
    {
        /// <summary>
        /// Added to the higher of the player's current height and the destination's. Standing at
        /// y=40 with the destination at y=10, the lift puts them at y=60 over the target x/z.
        /// </summary>
        private const float SafeHighLift = 20f;
        /// <summary>
        /// Longest wait in ARRIVING for terrain under the destination before settling anyway; it is
        /// also reused as the damage-suppression window after the final drop.
        /// </summary>
        private const float ArriveTimeout = 1.5f;
        // _lastCycleTime is stamped at the END of a cycle (settle-commit or error abort),
        // and Request() rejects requests while <0.5s after that stamp.
        private const float Cooldown = 0.5f;

        private Character _character;
        /// <summary>
        /// Resolved again on every accepted Request and then used by UpdateSettling for the final
        /// drop.
        /// </summary>
        private PlayerDrive _playerDrive;

        private State _state = State.IDLE;
        /// <summary>
        /// Stamped when a request is accepted and compared against ArriveTimeout in UpdateArriving.
        /// </summary>
        private float _arriveStart;
        private float _destX, _destZ;
        /// <summary>
        /// Ground height used when SampleGroundY finds no terrain or structure under the
        /// destination.
        /// </summary>
        private float _fallbackY;
        /// <summary>
        /// A zero vector means the facing is left unchanged, because ApplyFacing returns early
        /// below a squared length of 0.0001.
        /// </summary>
        private Vector3 _facing;
        /// <summary>
        /// Defaults that CacheCapsuleDims overwrites once a CapsuleCollider is found under the
        /// character.
        /// </summary>
        private float _capsuleRadius = 0.441f;
        private float _capsuleHeight = 1.913f;

        // Resolved from the character's children together with the capsule dimensions.
        private PlayerSurvival _survival;

        /// <summary>
        /// Starting far in the past lets the first Request pass the cooldown check even when
        /// Time.time is near zero: at t=0.2, 0.2 - (-999) = 999.2, which is not under 0.5.
        /// </summary>
        private float _lastCycleTime = -999f;
        /// <summary>
        /// Update reapplies the facing every frame until this time, which UpdateSettling sets 0.4s
        /// after the drop.
        /// </summary>
        private float _faceHoldUntil = -999f;
        private Transform _cameraPivot;  // cached TPFCamera Follow target
        /// <summary>
        /// Request sets this 3.5s ahead, and UpdateSettling then overwrites it with ArriveTimeout:
        /// a request at t=10 gives 13.5, and a settle at t=10.1 moves it to 11.6.
        /// </summary>
        public static float SuppressDamageUntil = -999f;
        public bool IsIdle => _state == State.IDLE;
        /// <summary>
        /// Counts from the end of the last cycle: with a cycle ending at t=20 and Time.time at
        /// 20.2, this gives 0.3; before any cycle it gives 0.
        /// </summary>
        public float CooldownRemaining => Mathf.Max(0f, Cooldown - (Time.time - _lastCycleTime));

        void Start()
        {
            // The engine object is attached as a child of the character.
            _character = GetComponentInParent<Character>();
            if (_character == null)
                Plugin.Log.LogWarning("TeleportEngine: Character not resolved in Start; will retry each frame.");
            CacheCapsuleDims();
        }

        void Update()
        {
            try
            {
                // Keeps retrying until the parent Character exists, and caches the capsule and
                // PlayerSurvival once it does.
                if (_character == null)
                {
                    _character = GetComponentInParent<Character>();
                    if (_character == null) return;
                    CacheCapsuleDims();
                }

                // IDLE does nothing, so an idle engine only ever runs the facing hold below.
                switch (_state)
                {
                    case State.ARRIVING: UpdateArriving(); break;
                    case State.SETTLING: UpdateSettling(); break;
                }

                // Runs in any state, so the facing set at the drop is held for the whole 0.4s
                // window.
                if (Time.time < _faceHoldUntil) ApplyFacing();
            }
            catch (Exception ex)
            {
                // Any exception in a step ends the cycle and stamps the cooldown, so the next
                // Request must wait another 0.5s.
                Plugin.Log.LogError("Teleportation flow error: " + ex);
                _state = State.IDLE;
                _lastCycleTime = Time.time;
            }
        }

        /// <summary>
        /// Zero facing keeps the player's current orientation.
        /// </summary>
        public bool Request(Vector3 destination) => Request(destination, Vector3.zero);

        public bool Request(Vector3 destination, Vector3 facing)
        {
            // A request made while a cycle runs or during the cooldown returns false without
            // logging.
            if (_state != State.IDLE) return false;
            if (Time.time - _lastCycleTime < Cooldown) return false;
            if (_character == null)
            {
                _character = GetComponentInParent<Character>();
                if (_character == null) return false;
                CacheCapsuleDims();
            }

            // Prefers the PlayerCharacter's own drive and falls back to a PlayerDrive found up the
            // hierarchy.
            _playerDrive = ResolvePlayerDrive();
            if (_playerDrive == null)
            {
                Plugin.Log.LogWarning("Teleport aborted: PlayerDrive not resolved.");
                return false;
            }

            _destX = destination.x;
            _destZ = destination.z;
            // destination.y is the fallback ground, used when the downward raycast finds none.
            _fallbackY = destination.y;
            _facing = facing;

            Vector3 startPosition = _character.transform.position;
            // Moves the player straight to the destination x/z high in the air, so UpdateArriving
            // waits above the target rather than at the start point.
            _playerDrive.Teleport(new Vector3(_destX, Mathf.Max(startPosition.y, destination.y) + SafeHighLift, _destZ));
            // 3.5s covers the whole 1.5s arrive wait plus the settle.
            SuppressDamageUntil = Time.time + 3.5f;
            PreventHardLand(6f);
            _state = State.ARRIVING;
            _arriveStart = Time.time;

            if (Plugin.DebugLogging)
                Plugin.Log.LogInfo($"[Portals][engine] request destination=({_destX:F1},{_fallbackY:F1},{_destZ:F1})");

            return true;
        }

        void UpdateArriving()
        {
            // Only Terrain colliders end the wait early, so a destination over placed floor with
            // no terrain below waits the full timeout.
            bool terrainHit = TerrainHitAt(_destX, _destZ);
            bool timedOut = Time.time - _arriveStart >= ArriveTimeout;
            if (terrainHit || timedOut)
            {
                _state = State.SETTLING;
            }
        }

        void UpdateSettling()
        {
            // When nothing is sampled, groundY comes back as _fallbackY.
            bool sampled = SampleGroundY(_destX, _destZ, _fallbackY, out float groundY, out string groundSource);
            float finalX = _destX;
            float finalZ = _destZ;
            // The drop starts SafeDropHeight above the sampled ground, so the player lands by
            // falling.
            float finalY = groundY + Plugin.SafeDropHeight;

            if (!sampled)
                Plugin.Log.LogWarning($"Teleport: no ground under destination ({finalX:F1},{finalZ:F1}) - best-effort drop from y={finalY:F1}.");

            // Replaces the longer window set in Request, so suppression ends ArriveTimeout after
            // the drop.
            SuppressDamageUntil = Time.time + ArriveTimeout;
            PreventHardLand(6f);
            _playerDrive.Teleport(new Vector3(finalX, finalY, finalZ));
            // Faces the player in the same frame as the drop, before the hold window begins.
            ApplyFacing();
            _faceHoldUntil = Time.time + 0.4f;

            if (Plugin.DebugLogging)
                Plugin.Log.LogInfo($"[Portals][engine] settled at ({finalX:F1},{groundY:F1},{finalZ:F1}) ground={groundSource}.");

            // The cooldown is measured from here, the end of the cycle, and not from the Request.
            _lastCycleTime = Time.time;
            _state = State.IDLE;
        }

        // Sets both body and camera-pivot yaw to the requested horizontal facing.
        void ApplyFacing()
        {
            // Skips both a zero facing and a purely vertical one, since LookRotation needs a
            // horizontal direction.
            if (_facing.sqrMagnitude < 0.0001f) return;
            var horizontal = new Vector3(_facing.x, 0f, _facing.z);
            if (horizontal.sqrMagnitude < 0.0001f) return;
            Quaternion facingRotation = Quaternion.LookRotation(horizontal.normalized, Vector3.up);

            try
            {
                if (_character != null) _character.transform.rotation = facingRotation;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Portals][engine] body facing set failed: {ex.Message}");
            }

            try
            {
                // A found pivot is cached; a failed lookup leaves it null, so each later call
                // searches again.
                if (_cameraPivot == null) _cameraPivot = ResolveCameraPivot();
                if (_cameraPivot != null)
                {
                    var camEuler = _cameraPivot.eulerAngles;
                    // Only yaw is copied, so the camera's pitch and roll stay as they were.
                    camEuler.y = facingRotation.eulerAngles.y;
                    _cameraPivot.eulerAngles = camEuler;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Portals][engine] camera facing set failed: {ex.Message}");
            }
        }

        // Finds the Follow target of the active virtual camera whose name contains "TPFCamera".
        private Transform ResolveCameraPivot()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, which the activeInHierarchy
                // check below filters out.
                var vcams = Resources.FindObjectsOfTypeAll<Cinemachine.CinemachineVirtualCamera>();
                if (vcams == null) return null;
                foreach (var vcam in vcams)
                {
                    if (vcam == null) continue;
                    GameObject obj;
                    // A camera whose gameObject cannot be read is skipped rather than ending the
                    // search.
                    try { obj = vcam.gameObject; } catch { continue; }
                    if (obj == null || !obj.activeInHierarchy) continue;
                    string vname = obj.name;
                    // The first active camera whose name contains the text in any letter case and
                    // has a Follow target wins.
                    if (vname != null && vname.IndexOf("TPFCamera", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var follow = vcam.Follow;
                        if (follow != null)
                        {
                            Plugin.Log.LogInfo($"[Portals][engine] camera pivot '{follow.name}' from vcam '{vname}'");
                            return follow;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Portals][engine] camera pivot resolve failed: {ex.Message}");
            }
            return null;
        }

        PlayerDrive ResolvePlayerDrive()
        {
            if (_character != null)
            {
                // TryCast is used to view the Character as a PlayerCharacter, whose _pd is
                // preferred when set.
                var pc = _character.TryCast<PlayerCharacter>();
                if (pc != null && pc._pd != null) return pc._pd;
            }
            // Fallback: PlayerDrive component up the hierarchy.
            return GetComponentInParent<PlayerDrive>();
        }

        bool TerrainHitAt(float x, float z)
        {
            // The ray starts 300 above the player's current height and reaches 1000 down; with the
            // player lifted to y=60 it covers y=360 down to y=-640.
            Vector3 origin = new Vector3(x, _character.transform.position.y + 300f, z);
            var hits = Physics.RaycastAll(origin, Vector3.down, 1000f);
            if (hits == null) return false;
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponent<Terrain>() == null) continue;
                return true;
            }
            return false;
        }

        bool SampleGroundY(float x, float z, float fallbackY, out float groundY, out string source)
        {
            groundY = fallbackY;
            source = "void";
            Vector3 origin = new Vector3(x, _character.transform.position.y + 300f, z);
            var hits = Physics.RaycastAll(origin, Vector3.down, 1000f);
            // No hits leaves groundY at the fallback with source "void".
            if (hits == null || hits.Length == 0) return false;

            bool anyTerrain = false; float terrainY = 0f;
            bool anyFloor = false; float floorY = 0f;
            foreach (var h in hits)
            {
                var col = h.collider;
                if (col == null) continue;
                // The player's own colliders and triggers are ignored, so the body and trigger
                // volumes are never taken as ground.
                if (col.GetComponentInParent<Character>() == _character) continue;
                if (col.isTrigger) continue;
                float y = h.point.y;
                // Keeps only the highest terrain hit, whatever order RaycastAll returns the hits
                // in.
                if (col.GetComponent<Terrain>() != null)
                {
                    if (!anyTerrain || y > terrainY) { anyTerrain = true; terrainY = y; }
                    continue;
                }
                var structure = col.GetComponentInParent<Structure>();
                // Colliders that are neither terrain nor part of a Structure are ignored.
                if (structure == null) continue;
                if (!anyFloor || y > floorY) { anyFloor = true; floorY = y; }
            }

            // A floor wins when it is at or above the terrain: floor 12 over terrain 10 gives 12,
            // while floor 8 under terrain 10 gives the terrain at 10.
            if (anyFloor && (!anyTerrain || floorY >= terrainY)) { groundY = floorY; source = "floor"; return true; }
            if (anyTerrain) { groundY = terrainY; source = "terrain"; return true; }
            if (anyFloor) { groundY = floorY; source = "floor"; return true; }
            return false;
        }

        void CacheCapsuleDims()
        {
            if (_character == null) return;
            var cap = _character.GetComponentInChildren<CapsuleCollider>();
            if (cap != null) { _capsuleRadius = cap.radius; _capsuleHeight = cap.height; }
            // Cached for PreventHardLand, which looks it up again if this finds nothing.
            _survival = _character.GetComponentInChildren<PlayerSurvival>();
        }

        // Arms the game's own hard-land prevention (PlayerSurvival.PreventHardLandForSeconds)
        // for our teleport.
        void PreventHardLand(float seconds)
        {
            // A failure here is only logged, and the teleport goes on without hard-land
            // prevention.
            try
            {
                // Re-resolve here if the cached lookup missed.
                if (_survival == null)
                    _survival = _character.GetComponentInChildren<PlayerSurvival>();
                if (_survival != null)
                    _survival.PreventHardLandForSeconds(seconds);
                else
                    Plugin.Log.LogWarning("Teleport: PlayerSurvival not resolved; skipping hard-land prevention.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Teleport: PreventHardLandForSeconds failed: {ex.Message}");
            }
        }

        /// <summary>
        /// IDLE accepts requests; ARRIVING and SETTLING are run each frame by Update.
        /// </summary>
        private enum State { IDLE, ARRIVING, SETTLING }
    }
}
