/*
 * A thrown object that explodes on a timer rather than on contact: Initialize arms a fuse,
 * FixedUpdate checks it each physics step, and Explode spawns the explosion prefab before Detonate
 * removes the grenade. The owner's client ID captured at launch is handed to the spawned
 * explosion.
 */
using FenmeVio.Shared.Debugging;
using FenmeVio.UltraGameCore.CharacterController.SurfaceSystem;
using FenmeVio.UltraGameCore.Utility;

using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Objects {
    public class Grenade : TrajectoryObject
    {
        [SerializeField]
        private float m_FuseTime = 3f;
        [SerializeField]
        private LayerMask m_ExplosionLayers = ~0;
        [SerializeField]
        private Explosion m_Explosion;
        [SerializeField]
        private ImpactType m_ImpactType;

        private float m_DetonateTime;
        private ulong m_OwnerClientID;

        public override void Initialize(Vector3 velocity, Vector3 torque, ulong clientID)
        {
            base.Initialize(velocity, torque, clientID);

            // Absolute time of detonation; for example, launched at Time.time 10 with the default
            // 3 second fuse, the grenade explodes on the first physics step at or after 13.
            m_DetonateTime = Time.time + m_FuseTime;
            m_OwnerClientID = clientID;
        }

        protected override void FixedUpdate()
        {
            base.FixedUpdate();

            // An inactive grenade never reaches the fuse check, so once Detonate has cleared
            // m_IsActive it cannot explode again.
            if (!m_IsActive)
            {
                return;
            }

            if (Time.time >= m_DetonateTime)
            {
                Explode();
            }
        }


        /// <summary>
        /// Left empty, so collisions never detonate the grenade; only the fuse does.
        /// </summary>
        protected override void OnImpact(Collision collision)
        {
        }

        private void Explode()
        {
            if (!m_IsActive)
            {
                return;
            }

            Vector3 position = transform.position;

            // If we have an explosion object, show the explosion.
            if (m_Explosion)
            {
                GameObject go = SpawnUtility.Instantiate(m_Explosion.gameObject, position, Quaternion.identity);
                Explosion explosion = go.GetComponent<Explosion>();
                if (explosion)
                {
                    explosion.SetSource(m_OwnerClientID);
                    explosion.ContactLayers = m_ExplosionLayers;
                }
                else
                {
                    OnScreenDebug.LogError($"Explosion component not found on the explosion prefab.");
                }
            }

            // Runs whether or not an explosion prefab is set, so the grenade is removed in every
            // case.
            Detonate();
        }

        protected override void Detonate()
        {
            m_IsActive = false;
            SpawnUtility.Destroy(gameObject);
        }

    }

}
