/*
 * Tracks whether the vehicle is touching a collider on the layer named "Water" and reacts every
 * frame while it is. The BoardSource stays locked the whole time. Occupants are either ejected or
 * the vehicle is killed through its IDamageableObject, depending on m_EjectInWater. After more
 * than 5 seconds in water, the vehicle is killed even if it is empty or invincible; without a
 * health component, all players are ejected instead. Leaving the water unlocks the board once and
 * resets the timer.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController
{
    /// <summary>
    /// Checks if the board source is in water and ejects the players if they are in water while dying
    /// </summary>
    public class VehicleWaterSensor : MonoBehaviour
    {
        [Tooltip("Eject players when the vehicle goes under water? Will instantly crash and burn otherwise.")]
        [SerializeField] protected bool m_EjectInWater = true;
        [Tooltip("If this a remote controlled vehicle the BoardSource should be added here. (Will fetch from this gameObject if null)")]
        [SerializeField] protected BoardSource m_BoardSource;

        /// <summary>
        /// Set and cleared only by the trigger callbacks, and read by UpdateWater every frame.
        /// </summary>
        private bool m_IsInWater;
        private float m_WaterTimer;
        private IDamageableObject m_Health;
        private GameObject m_GameObject;

        private void Awake()
        {
            m_GameObject = gameObject;

            if (m_BoardSource == null)
            {
                m_BoardSource = m_GameObject.GetComponent<BoardSource>();
            }

            m_Health = m_GameObject.GetComponent<IDamageableObject>();
        }

        private void Update()
        {
            UpdateWater();
        }

        private void UpdateWater()
        {
            // The timer is above zero only on the first frame after leaving water. This makes the
            // unlock happen once rather than every frame on land.
            if (!m_IsInWater)
            {
                if (m_WaterTimer > 0)
                {
                    m_BoardSource.SetLocked(false);
                }

                m_WaterTimer = 0;
                return;
            }

            // Locking is repeated every frame while in water, not only on entry.
            m_BoardSource.SetLocked(true);

            m_WaterTimer += Time.deltaTime;

            // Eject in 5 seconds, too much time to think
            if (m_WaterTimer > 5)
            {
                if (m_Health != null)
                {
                    // Invincibility is cleared only for the duration of the infinite-damage call,
                    // then restored.
                    bool invincible = m_Health.Invincible;
                    m_Health.Invincible = false;
                    m_Health.Damage(float.PositiveInfinity);
                    m_Health.Invincible = invincible;
                }
                else
                {
                    // Must eject all
                    m_BoardSource.EjectPlayers(null);
                }

                return;
            }

            // Nobody in board, no point colliding with water
            if (m_BoardSource.IsEmpty())
            {
                return;
            }

            // In water, damageable, eject the players
            if (m_EjectInWater)
            {
                // The flag is turned off just for this ejection, then restored to its earlier
                // value.
                bool instakill = m_BoardSource.InstaKillPlayersOnDeath;
                m_BoardSource.InstaKillPlayersOnDeath = false;
                m_BoardSource.EjectPlayers(null);
                m_BoardSource.InstaKillPlayersOnDeath = instakill;
                return;
            }

            // Reached only when ejection is disabled. The vehicle is destroyed at once instead.
            if (m_Health != null)
            {
                bool invincible = m_Health.Invincible;
                m_Health.Invincible = false;
                m_Health.Damage(float.PositiveInfinity);
                m_Health.Invincible = invincible;
                return;
            }

            // Eject now ! The rider damn him is drowning!
            m_BoardSource.EjectPlayers(null);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Ignoring further enters keeps overlapping water volumes from re-running the check.
            if (m_IsInWater)
            {
                return;
            }

            // The layer is matched by name, so the project must have a layer called exactly
            // "Water".
            if (LayerMask.LayerToName(other.gameObject.layer) == "Water")
            {
                m_IsInWater = true;
                return;
            }
        }

        /// <summary>
        /// Leaving any water collider clears the flag, even if the vehicle still overlaps another
        /// water volume.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            if (!m_IsInWater)
            {
                return;
            }

            if (LayerMask.LayerToName(other.gameObject.layer) == "Water")
            {
                Debug.Log("Exit water");
                m_IsInWater = false;
                return;
            }
        }
    }
}
