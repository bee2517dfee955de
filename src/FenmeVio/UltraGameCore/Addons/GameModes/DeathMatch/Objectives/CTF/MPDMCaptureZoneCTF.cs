/*
 * Tints a capture zone with its team's color, and removes the zone unless the running master is a
 * deathmatch master set to the CTF game type. Awake runs a one-time setup that checks the mode,
 * builds the color and applies it to a renderer taken from the field, the object itself or its
 * children.
 */
using FenmeVio.UltraGameCore.Addons.GameModes.Master;
using FenmeVio.UltraGameCore.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
namespace FenmeVio.UltraGameCore.Addons.GameModes.DeathMatch.Objectives.CTF
{
    /// <summary>
    /// Represents a capture zone within the Capture the Flag game mode.
    /// </summary>
    public class MPDMCaptureZoneCTF : MonoBehaviour
    {
        [Tooltip("The team id of this capture zone. The attacking/carrying team must bring the objective to this zone to score.\nThis value will be used to set the color of the capture zone via MPTeamManager.")]
        [SerializeField] protected int m_TeamId;
        [Tooltip("The alpha value of the capture zone color.")]
        [SerializeField][Range(0f, 1f)] protected float m_Alpha = 0.15f;

        [Tooltip("The renderer of the capture zone. If not set, it will be searched for in the children.")]
        [SerializeField] protected Renderer m_Renderer;
        public int TeamId => m_TeamId;
        private bool m_Initialized = false;

        void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Initializes the capture zone, setting its color parameters, etc.
        /// </summary>
        private void Initialize()
        {
            if (m_Initialized)
                return;

            // Set before the mode check, so later calls return early even after the object was
            // queued for destruction.
            m_Initialized = true;

            // A null Instance also fails this type test, so the zone is destroyed when no master
            // exists.
            if (MPMaster.Instance is MPDMMaster)
            {
                if ((MPMaster.Instance as MPDMMaster).CurrentGameType != GameType.CTF)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            else
            {
                Destroy(gameObject);
                return;
            }

            Color color = MPTeamManager.GetTeamColor(m_TeamId);
            // Only alpha is replaced; the default 0.15 keeps the team's RGB but leaves the zone
            // mostly transparent.
            color.a = m_Alpha;

            // Find the renderer if not set.
            if (!m_Renderer && !TryGetComponent<Renderer>(out m_Renderer))
            {
                m_Renderer = GetComponentInChildren<Renderer>();
            }

            // If still no renderer, log an error.
            if (!m_Renderer)
            {
                Debug.LogError("No renderer specified or found on " + name + " or its children.");
                return;
            }

            // Accessing material gives this renderer its own material instance, so zones sharing
            // the asset keep their own tint.
            m_Renderer.material.color = color;
        }
    }
}
