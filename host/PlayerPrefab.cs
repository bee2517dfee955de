using System.Collections.Generic;
using CC;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.CharacterController.Camera;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Inventory;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The ground's two surfaces (pavement, grass) and the impact types that answer them (footstep, bullet hit),
        /// made with the player prefab, whose footsteps use them, and handed to the world's SurfaceManager.</summary>
        static SurfaceType[] s_Surfaces;
        static ImpactType s_Footstep, s_BulletHit;

        /// <summary>The player character as the game builds it: the locomotion with its input and controller, the owner-authority
        /// anticipated transform, a child camera, the animator with two placeholder models, footsteps, health and respawn, the
        /// inventory, the board ability, the weapon shooter and the synced customizer.</summary>
        static GameObject PlayerPrefab()
        {
            MakeSurfaces();
            GameObject player = Prefab("Player");
            player.tag = "Player";
            player.AddComponent<NetworkObject>();
            Add<CharacterController>(player, ("center", new Vector3(0, 1, 0)));
            GameObject characters = Obj("Characters", player.transform);
            Add<CapsuleCollider>(characters, ("center", new Vector3(0, 1, 0)), ("radius", 0.4f));
            GameObject[] models = { Model("ModelA", characters.transform), Model("ModelB", characters.transform) };
            var locomotion = Add<CharacterLocomotionSAPredicted>(player, ("m_CharactersParent", characters));
            GameObject camera = Obj("PlayerCamera", player.transform, new Vector3(0, 1.78f, -4));
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>().enabled = false;
            Add<CameraController>(camera, ("m_FollowTarget", characters.transform), ("m_CharacterLocomotion", locomotion),
                ("m_SmartShoulderSwap", false), ("m_StateEntries", new List<StateEntry>
            {
                CameraState("Sprint", "MaxPitch", 30f),
                CameraState("Crouch", "MinPitch", -10f),
                CameraState("Jump", "PlatformYawInfluence", 0f),
            }));
            Set(locomotion, "m_AimTransform", camera.transform);
            Add<SmoothAnticipationTransform>(player, ("AuthorityMode", NetworkTransform.AuthorityModes.Owner));
            player.AddComponent<CharacterAnimator>();
            player.AddComponent<NetworkAnimator>();
            Add<CharacterModelHandler>(player, ("m_CharacterModels", models));
            Add<Footsteps>(player, ("m_FootstepMode", Footsteps.FootstepMode.Distance), ("m_LeftFootImpactType", s_Footstep), ("m_RightFootImpactType", s_Footstep));
            player.AddComponent<MPHealth>();
            Add<Respawner>(player, ("m_SpawnPositioningMode", Respawner.SpawnPositioningMode.RandomSpawnPoint),
                ("m_MinimumRespawnDelay", 3f), ("m_MaximumRespawnDelay", 3f));
            player.AddComponent<CharacterInventory>();
            player.AddComponent<Board>();
            player.AddComponent<CharacterWeaponShooter>();
            Looks(player.transform, "Hair", "ShortHair", "LongHair");
            Looks(player.transform, "Apparel", "Jacket", "Hat", "Boots");
            player.AddComponent<CharacterCustomizationNew>();
            player.AddComponent<NetworkCharacterCustomizer>();
            Arm(player);
            return player;
        }

        /// <summary>A placeholder model: a humanoid animator (as its import gives it) and the IK of its limbs.</summary>
        static GameObject Model(string name, Transform parent)
        {
            GameObject model = Obj(name, parent);
            Add<Animator>(model, ("avatar", new Avatar(true)));
            model.AddComponent<IKController>();
            return model;
        }

        static StateEntry CameraState(string state, string property, float value)
        {
            var preset = ScriptableObject.CreateInstance<StatePreset>();
            preset.StateName = state;
            preset.TargetType = typeof(CameraController).FullName;
            preset.PropertyOverrides.Add(new PropertyOverride { PropertyName = property, ValueType = ValueTypeEnum.Float, FloatValue = value });
            return new StateEntry { StateName = state, Preset = preset };
        }

        /// <summary>The customizer's options under a child of that name, all hidden until a look shows them.</summary>
        static void Looks(Transform parent, string name, params string[] options)
        {
            Transform group = Obj(name, parent).transform;
            foreach (string option in options) Obj(option, group).SetActive(false);
        }

        static void MakeSurfaces()
        {
            s_Surfaces = new[] { Surface("Pavement", 0), Surface("Grass", 1) };
            s_Footstep = Impact("Footstep");
            s_BulletHit = Impact("BulletHit");
        }

        static SurfaceType Surface(string name, int id)
        {
            var surface = ScriptableObject.CreateInstance<SurfaceType>();
            surface.name = name;
            Set(surface, "m_SurfaceName", name);
            Set(surface, "m_ID", id);
            return surface;
        }

        /// <summary>An impact type with one response a surface, each playing its own placeholder clip.</summary>
        static ImpactType Impact(string name)
        {
            var impact = ScriptableObject.CreateInstance<ImpactType>();
            impact.name = name;
            var responses = new List<ImpactResponse>();
            foreach (SurfaceType surface in s_Surfaces)
            {
                var response = new ImpactResponse();
                Set(response, "m_Surface", surface);
                Set(response, "m_AudioClips", new[] { AudioClip.Create(surface.name + " " + name, 200, 1, 1000, false) });
                responses.Add(response);
            }
            Set(impact, "m_Responses", responses);
            return impact;
        }
    }
}
