using FenmeVio.UltraGameCore.CharacterController.Objects;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Inventory;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using FenmeVio.UltraGameCore.Objects;
using Unity.Netcode;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The weapon prefabs (pistol, rifle, launcher, grenade), made with the player prefab, which carries a copy of each.</summary>
        static CharacterWeapon[] s_WeaponPrefabs;

        /// <summary>A copy of each weapon in the first model's right hand, hidden until the inventory equips it, and a holster on
        /// the model's back with a holstered look of each, shown while its weapon is put away.</summary>
        static void Arm(GameObject player)
        {
            s_WeaponPrefabs = WeaponPrefabs();
            Transform model = player.transform.Find("Characters/ModelA");
            Transform grip = Obj("WeaponGrip", Obj("RightHand", model, new Vector3(0.3f, 1.2f, 0.3f)).transform).transform;
            Transform holster = Obj("Holster", model, new Vector3(0, 1.3f, -0.3f)).transform;
            foreach (CharacterWeapon prefab in s_WeaponPrefabs)
            {
                CharacterWeapon weapon = Object.Instantiate(prefab, grip);
                weapon.name = prefab.name;
                weapon.gameObject.SetActive(false);
                Set(weapon, "m_HolsteredWeapon", Panel(prefab.name + "Holstered", holster, false));
            }
        }

        /// <summary>A pickup for each weapon in a row west of the spawn, and a target with health and a surface north of them.</summary>
        static void Weapons()
        {
            s_WeaponPrefabs ??= WeaponPrefabs();
            for (int i = 0; i < s_WeaponPrefabs.Length; i++)
            {
                GameObject pickup = Obj(s_WeaponPrefabs[i].name + "Pickup", null, new Vector3(-2 - 2 * i, 0, 5));
                pickup.AddComponent<NetworkObject>();
                Add<BoxCollider>(pickup, ("isTrigger", true), ("center", new Vector3(0, 1, 0)), ("size", new Vector3(1, 2, 1)));
                Add<CharacterWeaponPickup>(pickup, ("m_WeaponToPickup", s_WeaponPrefabs[i]), ("m_PickupAudioClip", Clip("Pickup")));
            }
            GameObject target = Obj("Target", null, new Vector3(-5, 0, 20));
            target.AddComponent<NetworkObject>();
            Add<BoxCollider>(target, ("center", new Vector3(0, 1, 0)), ("size", new Vector3(2, 2, 1)));
            Add<SurfaceTypeOverride>(target, ("m_OverrideSurface", s_Surfaces[1]));
            target.AddComponent<MPHealth>();
        }

        static CharacterWeapon[] WeaponPrefabs()
        {
            GameObject tracer = Prefab("Tracer");
            tracer.AddComponent<Tracer>();
            Explosion blast = Add<Explosion>(Prefab("Explosion"), ("m_Radius", 5f), ("m_DamageAmount", 80f), ("m_Lifetime", 1f));
            GameObject rocket = Thrown<Projectile>("Rocket", ("m_DamageAmount", 50f));
            rocket.GetComponent<Rigidbody>().useGravity = false;
            CharacterWeapon grenade = Weapon("Grenade", 3, 4, 1, ("m_FireMode", ShooterBase.Firemode.SemiAutomatic), ("m_ClipSize", 1), ("m_MaxAmmo", 3), ("m_UseRate", 1f), ("m_ReloadDuration", 0.5f),
                ("m_Projectile", Thrown<Grenade>("ThrownGrenade", ("m_FuseTime", 2f), ("m_Explosion", blast))), ("m_ProjectileFireVelocityMagnitude", 12f));
            Set(grenade, "m_ProjectileToHide", Obj("HeldGrenade", grenade.transform));
            Set(grenade, "m_TrajectoryPreview", Obj("Trajectory", grenade.transform).AddComponent<TrajectoryPreview>());
            return new[]
            {
                Weapon("Pistol", 0, 1, 1, ("m_FireMode", ShooterBase.Firemode.Burst), ("m_BurstCount", 3), ("m_BurstRate", 0.08f), ("m_UseRate", 0.4f),
                    ("m_ClipSize", 10), ("m_MaxAmmo", 40), ("m_DamageAmount", 20f), ("m_Tracer", tracer)),
                Weapon("Rifle", 1, 2, 2, ("m_FireMode", ShooterBase.Firemode.FullyAutomatic), ("m_UseRate", 0.1f), ("m_ClipSize", 30), ("m_MaxAmmo", 90),
                    ("m_Tracer", tracer), ("m_HitscanFireDelay", 0.02f)),
                Weapon("Launcher", 2, 3, 2, ("m_FireMode", ShooterBase.Firemode.SemiAutomatic), ("m_UseRate", 1f), ("m_ClipSize", 1), ("m_MaxAmmo", 4), ("m_ReloadDuration", 2f), ("m_Projectile", rocket),
                    ("m_ProjectileFireVelocityMagnitude", 30f)),
                grenade,
            };
        }

        /// <summary>A weapon placeholder: its muzzle (fire, flash and tracer location) with a fading flash, the hands' IK targets,
        /// its sounds, the bullet hit on surfaces, and a use that stops a few frames after the trigger is let go; then its own settings.</summary>
        static CharacterWeapon Weapon(string name, int id, int animatorID, int gripID, params (string field, object value)[] fields)
        {
            GameObject go = Prefab(name);
            Transform muzzle = Obj("Muzzle", go.transform, new Vector3(0, 0, 0.5f)).transform;
            GameObject flash = Obj("MuzzleFlash", muzzle);
            var renderer = flash.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Particles/Additive"));
            renderer.sharedMaterial.SetColor("_TintColor", Color.yellow);
            CharacterWeapon weapon = Add<CharacterWeapon>(go, ("m_WeaponName", name), ("m_ID", id), ("m_AnimatorID", animatorID), ("m_AnimatorGripID", gripID),
                ("m_FireLocation", muzzle), ("m_MuzzleFlashLocation", muzzle), ("m_TracerLocation", muzzle), ("m_SurfaceImpactType", s_BulletHit),
                ("m_MuzzleFlash", Add<MuzzleFlash>(flash, ("m_FlashRenderer", renderer), ("m_Light", flash.AddComponent<Light>()))),
                ("m_LeftHandTarget", Obj("LeftHandTarget", go.transform, new Vector3(-0.1f, 0, 0.3f)).transform), ("m_RightHandTarget", Obj("RightHandTarget", go.transform).transform),
                ("m_UseAudioClips", new[] { Clip(name + " Shot") }), ("m_ReloadAudioClip", Clip(name + " Reload")), ("m_StopUseAbilityDelay", 0.05f));
            foreach (var (field, value) in fields) Set(weapon, field, value);
            return weapon;
        }

        /// <summary>A networked thrown or fired object: a small ball with a rigidbody.</summary>
        static GameObject Thrown<T>(string name, params (string field, object value)[] fields) where T : TrajectoryObject
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkObject>();
            Add<SphereCollider>(go, ("radius", 0.1f));
            Add<T>(go, fields);
            return go;
        }

        static AudioClip Clip(string name) => AudioClip.Create(name, 200, 1, 1000, false);
    }
}
