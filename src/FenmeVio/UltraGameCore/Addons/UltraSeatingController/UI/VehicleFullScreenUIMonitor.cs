/*
 * Shows a full-screen vehicle UI only while two conditions hold: the local character allows UI
 * through its OnShowUI signal, and a VehicleWeapon whose FullScreenUIID equals this monitor's ID
 * has registered with ShowFullScreenUI set. Each attached character with a Board receives the
 * OnShowUI handler, and the global weapon signals are registered again. Every handler recomputes
 * visibility from the two flags.
 */
using FenmeVio.Shared.Signalling;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.UltraSeatingController.UI
{
    public class VehicleFullScreenUIMonitor : MonoBehaviour
    {
        public int ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }

        #region Private Methods

        protected void Awake()
        {
            SignalDispatcher.RegisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);

            m_GameObject = gameObject;
            // Hidden from the start; only a matching weapon registration can set
            // m_FullScreenUIShown and make it visible.
            m_GameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            SignalDispatcher.UnregisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);
            SignalDispatcher.UnregisterSignal<bool>(m_Character, "OnShowUI", ShowUI);
            SignalDispatcher.UnregisterSignal<VehicleWeapon>("RegisteredVehicleWeapon", OnRegisteredVehicleWeapon);
            SignalDispatcher.UnregisterSignal<VehicleWeapon>("UnregisteredVehicleWeapon", OnUnregisteredVehicleWeapon);
        }

        #endregion Private Methods

        #region Character Attached Methods

        public void OnCharacterAttached(GameObject character)
        {
            if (character != null)
            {
                OnAttachCharacter(character);
            }
        }

        protected void OnAttachCharacter(GameObject character)
        {
            if (!character.TryGetComponent(out Board board))
            {
                if (m_GameObject.activeInHierarchy)
                {
                    m_GameObject.SetActive(false);
                }
                return;
            }
            // Dropping the old registrations before adding new ones keeps each handler registered
            // once when the local character changes.
            if (m_Character != null)
            {
                SignalDispatcher.UnregisterSignal<bool>(m_Character, "OnShowUI", ShowUI);
                SignalDispatcher.UnregisterSignal<VehicleWeapon>("RegisteredVehicleWeapon", OnRegisteredVehicleWeapon);
                SignalDispatcher.UnregisterSignal<VehicleWeapon>("UnregisteredVehicleWeapon", OnUnregisteredVehicleWeapon);
            }

            m_Character = character;
            if (m_Character == null)
            {
                return;
            }

            SignalDispatcher.RegisterSignal<bool>(m_Character, "OnShowUI", ShowUI);
            SignalDispatcher.RegisterSignal<VehicleWeapon>("RegisteredVehicleWeapon", OnRegisteredVehicleWeapon);
            SignalDispatcher.RegisterSignal<VehicleWeapon>("UnregisteredVehicleWeapon", OnUnregisteredVehicleWeapon);

            m_GameObject.SetActive(CanShowUI());
        }

        //Character can show UI.
        protected virtual void ShowUI(bool show)
        {
            m_CanShowUI = show;

            bool shouldBeActive = CanShowUI();
            // SetActive is called only when the state actually changes, e.g. a false signal while
            // already hidden does nothing.
            if (shouldBeActive != m_GameObject.activeSelf)
            {
                m_GameObject.SetActive(shouldBeActive);
            }
        }

        private void OnRegisteredVehicleWeapon(VehicleWeapon vehicleWeapon)
        {
            //If the shooter doesn't have a full screen UI or the registered shooter is not part of this UI then do nothing.
            if (vehicleWeapon.FullScreenUIID == -1 || vehicleWeapon.FullScreenUIID != m_ID || !vehicleWeapon.ShowFullScreenUI)
            {
                return;
            }

            // Once a weapon matches, visibility depends only on m_CanShowUI, since this flag is
            // now true.
            m_FullScreenUIShown = true;

            //Show or hide the UI based on whether the monitor can show UI.
            m_GameObject.SetActive(m_CanShowUI);
        }

        private void OnUnregisteredVehicleWeapon(VehicleWeapon vehicleWeapon)
        {
            // Unregistering ignores ShowFullScreenUI, so any matching weapon hides the UI whatever
            // that setting is.
            if (vehicleWeapon.FullScreenUIID == -1 || vehicleWeapon.FullScreenUIID != m_ID)
            {
                return;
            }

            m_FullScreenUIShown = false;

            m_GameObject.SetActive(false);
        }

        protected bool CanShowUI()
        {
            return m_CanShowUI && m_FullScreenUIShown;
        }

        #endregion Character Attached Methods

        #region Protected Serialized Fields

        /// <summary>
        /// Matched against VehicleWeapon.FullScreenUIID to decide which weapons this monitor shows
        /// UI for.
        /// </summary>
        [Tooltip("Should the crosshairs be shown?")]
        [SerializeField]
        protected int m_ID = 0;
        /// <summary>
        /// Set by OnShowUI signals; it starts true so a matching weapon can show the UI before any
        /// signal arrives.
        /// </summary>
        [Tooltip("Can the monitor show UI?")]
        [SerializeField]
        protected bool m_CanShowUI = true;

        #endregion Protected Serialized Fields

        #region Private Fields

        private GameObject m_GameObject;
        /// <summary>
        /// True between a matching weapon's registration and its unregistration.
        /// </summary>
        private bool m_FullScreenUIShown;
        private GameObject m_Character; //The local character.

        #endregion Private Fields
    }
}
