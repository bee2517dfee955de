/*
 * Pickup that heals the player's IDamageableObject by m_HealthAmount, and counts as taken only
 * when Heal reports success.
 */
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{

    /// <summary>
    /// Health pickup that will be spawned when player collides with it.
    /// </summary>
    public class HealthPickup : MPPickup
    {
        [SerializeField] float m_HealthAmount = 25;

        protected override bool CanPickup(NetworkObject player)
        {
            if (player.TryGetComponent(out IDamageableObject damageable))
            {
                // Zero or negative amounts take the other branch. For example, -10 deals 10
                // damage, and the pickup is always taken.
                if (m_HealthAmount > 0)
                {
                    return damageable.Heal(m_HealthAmount);
                }
                else
                {
                    damageable.Damage(Mathf.Abs(m_HealthAmount));
                    return true;
                }

            }
            return false;
        }
    }
}
