/*
 * Drives the local player's weapon each frame from input: it reads reload, fire, aim and
 * weapon-switch input, works out whether the character is firing and aiming, and writes those
 * flags onto both the character locomotion and the equipped weapon. Components are looked up once
 * at network spawn, and Update uses them afterwards. The last aim state is kept so that the "Aim"
 * signal and the "Aim" state change are sent only when aiming turns on or off, not every frame.
 */
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.Addons.UltraSeatingController;
using FenmeVio.UltraGameCore.CharacterController;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.CharacterController.StateSystem;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory.Items.Weapons
{
    public class CharacterWeaponShooter : NetworkBehaviour
    {
        /// <summary>
        /// Set to the equipped weapon on each frame that a weapon is held and input is allowed;
        /// after a switch to bare hands it still refers to the last weapon.
        /// </summary>
        [SerializeField] protected ShooterBase m_Shooter;
        private CharacterInventory m_Inventory;
        private ICharacterLocomotion m_CharacterLocomotion;
        private PlayerInput m_PlayerInput;
        /// <summary>
        /// The aim state last broadcast, compared with each new value so that the signal and the
        /// state change go out once per transition.
        /// </summary>
        private bool m_LastAim;
        /// <summary>
        /// Time of the last frame in which aim was requested, used with the weapon's StopAimDelay
        /// to keep aiming briefly after release.
        /// </summary>
        private float m_LastAimTime;
        private float m_LastFireTime;

        public bool AutoFire = true;

        public ShooterBase Shooter => m_Shooter;

        public override void OnNetworkSpawn()
        {
            m_CharacterLocomotion = GetComponent<ICharacterLocomotion>();
            m_PlayerInput = m_CharacterLocomotion.PlayerInput;
            m_Inventory = GetComponent<CharacterInventory>();
        }

        private void OnSetSeat(SeatChangeData data)
        {
        }

        /// <summary>
        /// Checks the switch inputs in a fixed priority, so only the first one pressed acts in a
        /// frame. Slot keys map one below their number: EquipItem0 sends -1, and EquipItem1 through
        /// EquipItem9 send 0 through 8.
        /// </summary>
        private void UpdateSwitchWeaponInput()
        {
            if (m_PlayerInput.EquipNextItem)
                m_Inventory.EquipNext();
            else if (m_PlayerInput.EquipPreviousItem)
                m_Inventory.EquipPrevious();
            else if (m_PlayerInput.EquipItem0)
                m_Inventory.SwitchWeaponByID(-1);
            else if (m_PlayerInput.EquipItem1)
                m_Inventory.SwitchWeaponByID(0);
            else if (m_PlayerInput.EquipItem2)
                m_Inventory.SwitchWeaponByID(1);
            else if (m_PlayerInput.EquipItem3)
                m_Inventory.SwitchWeaponByID(2);
            else if (m_PlayerInput.EquipItem4)
                m_Inventory.SwitchWeaponByID(3);
            else if (m_PlayerInput.EquipItem5)
                m_Inventory.SwitchWeaponByID(4);
            else if (m_PlayerInput.EquipItem6)
                m_Inventory.SwitchWeaponByID(5);
            else if (m_PlayerInput.EquipItem7)
                m_Inventory.SwitchWeaponByID(6);
            else if (m_PlayerInput.EquipItem8)
                m_Inventory.SwitchWeaponByID(7);
            else if (m_PlayerInput.EquipItem9)
                m_Inventory.SwitchWeaponByID(8);
        }

        private void Update()
        {
            if (!IsLocalPlayer)
                return;

            var weapon = m_Inventory.GetEquippedWeapon();

            // If Reload reports that a reload has started, the frame ends here, so no firing or
            // aiming is applied on that frame.
            if (weapon && m_PlayerInput.Reload)
                if (weapon.Reload())
                    return;

            // Only a fully automatic weapon fires while the button is held; the other modes fire once a press.
            var allowFire = m_CharacterLocomotion.AllowWeaponInput
                && m_PlayerInput.Fire(AutoFire && (weapon == null || weapon.FireMode == ShooterBase.Firemode.FullyAutomatic));

            // A weapon that disallows hip fire is made to aim whenever it fires; otherwise aiming
            // follows the aim input alone.
            var allowAim = (weapon && !weapon.AllowHipFire) && allowFire || (m_CharacterLocomotion.AllowWeaponInput && m_PlayerInput.Aim);

            if (allowAim)
                m_LastAimTime = Time.time;

            // With weapon input blocked, allowFire and allowAim are both false, so this branch
            // clears firing and aiming and broadcasts the end of aiming if it was on.
            if (!m_CharacterLocomotion.AllowWeaponInput)
            {
                m_CharacterLocomotion.IsFiring = false;
                m_CharacterLocomotion.IsAiming = allowAim;

                if (m_LastAim != allowAim)
                {
                    m_LastAim = allowAim;
                    SignalDispatcher.DispatchSignal(gameObject, "Aim", m_LastAim);
                    StateManager.SetState("Aim", m_LastAim, true);
                }

                // In this branch, switch input is still read, but only when nothing is equipped.
                if (weapon == null)
                {
                    UpdateSwitchWeaponInput();
                    return;
                }

                weapon.IsAiming = weapon.IsFiring = false;
                return;
            }

            UpdateSwitchWeaponInput();

            // Bare hands aim too: the camera's aim view and the look ray need no weapon.
            if (weapon == null)
            {
                m_CharacterLocomotion.IsAiming = allowAim;
                return;
            }

            m_Shooter = weapon;

            // Wait until the stop aim delay has been cleared
            var isAiming = allowAim || Time.time - m_LastAimTime < weapon.StopAimDelay;
            // Example: with StopAimDelay 0.3 and aim released at time 10.0, isAiming stays true
            // until just before 10.3 and then turns false, and that is when the transition below
            // fires.
            m_CharacterLocomotion.IsAiming = isAiming;
            m_CharacterLocomotion.IsFiring = allowFire;

            weapon.IsAiming = isAiming;
            weapon.IsFiring = allowFire;

            // If the aim state has changed, change state and dispatch a signal
            if (m_LastAim != isAiming)
            {
                m_LastAim = isAiming;
                SignalDispatcher.DispatchSignal(gameObject, "Aim", m_LastAim);
                StateManager.SetState("Aim", m_LastAim, true);
            }
        }
    }
}
