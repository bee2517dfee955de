using UnityEngine;
using UnityEngine.Events;

namespace FenmeVio.UltraGameCore
{
    /// <summary>
    /// An object that takes damage, heals and dies.
    /// </summary>
    public interface IDamageableObject
    {
        /// <summary>
        /// One hit: who dealt it (a client ID, ulong.MaxValue for nobody; the attacker object when
        /// known), how much, where, with what force, and through what.
        /// </summary>
        public class DamageInfo
        {
            public DamageInfo(ulong attackerClientID, float amount, Vector3 position, Vector3 force = default, GameObject attacker = null, IDamageInflictor damageInflictor = null)
            {
                AttackerClientID = attackerClientID;
                Amount = amount;
                Position = position;
                Force = force;
                Attacker = attacker;
                DamageInflictor = damageInflictor;
            }

            public ulong AttackerClientID { get; }
            public float Amount { get; }
            public Vector3 Position { get; }
            public Vector3 Force { get; }
            public GameObject Attacker { get; set; }
            public IDamageInflictor DamageInflictor { get; }
        }

        UnityAction OnDeath { get; set; }
        bool Invincible { get; set; }
        bool IsAlive { get; }

        void Damage(DamageInfo info);
        void Damage(float amount);
        void Damage(float amount, GameObject attacker);
        bool Heal(float amount);
    }
}
