// Stand-in for the game's characters and structures (and the Photon Fusion base they share):
// spawning, authority, the player's drive and survival, built/dismantled state and names.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using SandSailorStudio.Inventory;
using SSSGame.Controllers;
using SSSGame.UI;

namespace Fusion
{
    public class NetworkBehaviour : MonoBehaviour
    {
        // 1 on the peer whose player this is; 0 on every other peer.
        public int AuthorityMask;

        public int GetLocalAuthorityMask() => AuthorityMask;

        // Called by the network once the object exists on this peer.
        public virtual void Spawned() { }
    }
}

namespace SSSGame.Controllers
{
    public class PlayerDrive : MonoBehaviour
    {
        public void Teleport(Vector3 position) => transform.position = position;
    }
}

namespace SSSGame
{
    public class Character : Fusion.NetworkBehaviour
    {
        public bool IsDead { get; set; }
        public bool KnockedDown;
        public GameObject MountedObject { get; set; }

        public InventoryComponent Inventory => GetComponent<InventoryComponent>();

        public bool IsPlayer() => this is PlayerCharacter;

        public bool IsKnockedDown() => KnockedDown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Spawned() { }
    }

    public class PlayerCharacter : Character
    {
        public PlayerDrive _pd;
    }

    public class PlayerSurvival : MonoBehaviour
    {
        public const float HardLandDamage = 25f;

        public float health = 100f;
        [NonSerialized] public float HardLandPreventedUntil;

        // The game calls this when the player hits the ground too hard.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoHardLand() => health = Math.Max(0f, health - HardLandDamage);

        public void PreventHardLandForSeconds(float seconds) => HardLandPreventedUntil = Time.time + seconds;
    }

    public class StructureTemplate : ScriptableObject { }

    public class BuildSite : MonoBehaviour { }

    public class Structure : Fusion.NetworkBehaviour
    {
        public StructureTemplate Template;
        public int _uniqueId;
        public BuildSite buildSite;
        public ConfirmActionMenu _confirmDismantleMenu;
        private string _customName;

        public bool Dismantled { get; private set; }

        // Built: no construction site left.
        public bool IsActive => buildSite == null;

        public string GetCustomName() => _customName;

        // The structure's networked name: what the player called it, empty while unnamed.
        public string GetName() => _customName ?? "";

        public void Rpc_ChangeName(string name) => _customName = name;

        // The host's actions on a structure: finish building it, or take it down.
        public void FinishBuilding()
        {
            if (buildSite != null) DestroyImmediate(buildSite);
            buildSite = null;
        }

        public void Dismantle() => Dismantled = true;

        public override void Spawned() => AfterSpawned();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AfterSpawned() { }
    }

    public class StructureInteraction : MonoBehaviour
    {
        public Structure GetStructure() => GetComponentInParent<Structure>();
    }

    public class Pickable : MonoBehaviour { }
}
