// Attaches a MonoBehaviour-carrying child object to the local player's Character once it has
// spawned.
using System;
using BepInEx.Logging;
using Fusion;
using Il2CppInterop.Runtime;
using SSSGame;
using UnityEngine;

namespace AskaShared.Game
{
    /// <summary>
    /// Binds our components to the local player Character.
    /// </summary>
    public static class LocalPlayerTool
    {
        /// <summary>The local player, or null until AttachOnSpawn has seen it.</summary>
        public static Character LocalCharacter { get; private set; }

        // Tracks whether an attach failure has already been reported, so a failure is
        // reported once rather than once per spawn.
        private static bool _failureLogged;

        /// <summary>
        /// Creates a named child GameObject under the local player Character, adds the
        /// requested components, and logs the result through the caller's ManualLogSource.
        /// On failure, logs once through the same ManualLogSource.
        /// Returns null when the object already exists or the spawned character is not the
        /// local player.
        /// </summary>
        public static GameObject AttachOnSpawn(Character character, ManualLogSource log,
                                               string objectName, Vector3 localPosition,
                                               params Type[] components)
        {
            try
            {
                if (character == null) return null;
                if (!character.IsPlayer()) return null;
                // Remote players and non-player characters end here. Only a local authority mask
                // of exactly 1 passes.
                if (character.GetLocalAuthorityMask() != 1) return null;

                // Recorded before the name checks, so a duplicate or invalid name still updates
                // LocalCharacter.
                LocalCharacter = character;
                if (string.IsNullOrEmpty(objectName))
                    throw new ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));

                var parent = character.gameObject.transform;
                // One child per name. A repeated spawn for the same character adds nothing and
                // returns null.
                if (parent.Find(objectName) != null) return null;

                var child = new GameObject(objectName);
                // worldPositionStays false makes localPosition relative to the character.
                child.transform.SetParent(parent, false);
                child.transform.localPosition = localPosition;
                if (components != null)
                {
                    foreach (var componentType in components)
                    {
                        // Null entries are skipped. The rest are added in the given order.
                        if (componentType != null) child.AddComponent(Il2CppType.From(componentType));
                    }
                }

                log?.LogInfo($"{objectName} attached to local player '{character.gameObject.name}'.");
                return child;
            }
            catch (Exception ex)
            {
                // The flag is static and never reset, so every failure after the first is silent
                // for the session.
                if (!_failureLogged)
                {
                    _failureLogged = true;
                    log?.LogError($"{objectName}: attaching to the local player threw - this mod will do nothing this session, reported once rather than once per spawn: {ex}");
                }
                return null;
            }
        }
    }
}
