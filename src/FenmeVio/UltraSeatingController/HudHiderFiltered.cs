using System.Collections.Generic;
using UnityEngine;

namespace FenmeVio.UltraSeatingController
{
    /// <summary>
    /// Hides chosen parts of the character HUD while a seat asks for it, and shows them again when
    /// the character leaves that seat; the rest of the HUD stays as it is.
    /// </summary>
    public class HudHiderFiltered : MonoBehaviour
    {
        [Tooltip("The HUD objects to hide while the character sits in a seat that hides the HUD.")]
        [SerializeField] protected GameObject[] m_HiddenObjects = new GameObject[0];

        private static readonly List<HudHiderFiltered> s_Instances = new List<HudHiderFiltered>();

        private void Awake()
        {
            s_Instances.Add(this);
        }

        private void OnDestroy()
        {
            s_Instances.Remove(this);
        }

        public static void HideHUD()
        {
            SetVisible(false);
        }

        public static void ShowHUD()
        {
            SetVisible(true);
        }

        private static void SetVisible(bool visible)
        {
            foreach (HudHiderFiltered hider in s_Instances)
            {
                foreach (GameObject hiddenObject in hider.m_HiddenObjects)
                {
                    if (hiddenObject != null)
                    {
                        hiddenObject.SetActive(visible);
                    }
                }
            }
        }
    }
}
