using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{
    /// <summary>
    /// The character's weapons: the CharacterWeapon objects under the character, of which those it
    /// has picked up can be equipped one at a time. The equipped weapon is shown and registered to
    /// the character, the others are hidden. The server decides what is owned and equipped, every
    /// peer shows it. A seat can put the equipped weapon away (Unequip) and give it back (Reequip);
    /// while it is away the inventory is locked.
    /// </summary>
    public class CharacterInventory : NetworkBehaviour
    {
        private readonly NetworkList<int> m_OwnedWeaponIDs = new NetworkList<int>();
        private readonly NetworkVariable<int> m_EquippedWeaponID = new NetworkVariable<int>(-1);

        private CharacterWeapon[] m_Weapons;
        private CharacterWeapon m_RegisteredWeapon;
        private bool m_Locked;

        public bool Locked => m_Locked;

        /// <summary>
        /// The index of the equipped weapon among the character's weapons, -1 for none.
        /// </summary>
        public int EquippedWeaponIndex => System.Array.IndexOf(m_Weapons, GetWeapon(m_EquippedWeaponID.Value));

        private void Awake()
        {
            m_Weapons = GetComponentsInChildren<CharacterWeapon>(true);
        }

        public override void OnNetworkSpawn()
        {
            m_EquippedWeaponID.OnValueChanged += OnEquippedWeaponChanged;
            ShowEquippedWeapon();
        }

        public override void OnNetworkDespawn()
        {
            m_EquippedWeaponID.OnValueChanged -= OnEquippedWeaponChanged;
        }

        /// <summary>
        /// The weapon in the character's hands, null when none is equipped or it is put away.
        /// </summary>
        public CharacterWeapon GetEquippedWeapon()
        {
            return m_Locked ? null : GetWeapon(m_EquippedWeaponID.Value);
        }

        /// <summary>
        /// Equips the owned weapon with this ID; -1 puts the weapons away.
        /// </summary>
        public void SwitchWeaponByID(int id)
        {
            if (m_Locked || id == m_EquippedWeaponID.Value)
            {
                return;
            }

            if (id != -1 && !m_OwnedWeaponIDs.Contains(id))
            {
                return;
            }

            EquipServerRpc(id);
        }

        public void EquipNext()
        {
            EquipOwned(1);
        }

        public void EquipPrevious()
        {
            EquipOwned(-1);
        }

        /// <summary>
        /// On the server: the character takes the weapon when it carries one with the same ID and
        /// does not own it yet.
        /// </summary>
        public bool TryPickUpWeapon(CharacterWeapon weapon, bool equip)
        {
            if (weapon == null || GetWeapon(weapon.ID) == null || m_OwnedWeaponIDs.Contains(weapon.ID))
            {
                return false;
            }

            m_OwnedWeaponIDs.Add(weapon.ID);
            if (equip && !m_Locked)
            {
                m_EquippedWeaponID.Value = weapon.ID;
            }

            return true;
        }

        /// <summary>
        /// Puts the equipped weapon away and locks the inventory; with transmit, the other peers do
        /// the same.
        /// </summary>
        public void Unequip(bool transmit)
        {
            if (m_Locked)
            {
                return;
            }

            m_Locked = true;
            ShowEquippedWeapon();
            if (transmit)
            {
                UnequipRpc();
            }
        }

        /// <summary>
        /// Takes the weapon that was put away back out and unlocks the inventory; with transmit,
        /// the other peers do the same.
        /// </summary>
        public void Reequip(bool transmit)
        {
            if (!m_Locked)
            {
                return;
            }

            m_Locked = false;
            ShowEquippedWeapon();
            if (transmit)
            {
                ReequipRpc();
            }
        }

        [Rpc(SendTo.NotMe)]
        private void UnequipRpc()
        {
            Unequip(false);
        }

        [Rpc(SendTo.NotMe)]
        private void ReequipRpc()
        {
            Reequip(false);
        }

        [Rpc(SendTo.Server)]
        private void EquipServerRpc(int id)
        {
            if (id == -1 || m_OwnedWeaponIDs.Contains(id))
            {
                m_EquippedWeaponID.Value = id;
            }
        }

        /// <summary>
        /// Steps through the owned weapons in the order they were picked up, wrapping around.
        /// </summary>
        private void EquipOwned(int step)
        {
            int count = m_OwnedWeaponIDs.Count;
            if (m_Locked || count == 0)
            {
                return;
            }

            int index = m_OwnedWeaponIDs.IndexOf(m_EquippedWeaponID.Value);
            index = index == -1 ? (step > 0 ? 0 : count - 1) : ((index + step) % count + count) % count;
            SwitchWeaponByID(m_OwnedWeaponIDs[index]);
        }

        private void OnEquippedWeaponChanged(int previousID, int newID)
        {
            ShowEquippedWeapon();
        }

        /// <summary>
        /// Shows and registers the weapon in hand, hides the others and releases the one that was
        /// registered before; "WeaponEquipped" tells the character's animator and IK what it holds
        /// (nulls for bare hands).
        /// </summary>
        private void ShowEquippedWeapon()
        {
            CharacterWeapon equipped = GetEquippedWeapon();
            for (int i = 0; i < m_Weapons.Length; i++)
            {
                m_Weapons[i].gameObject.SetActive(m_Weapons[i] == equipped);
            }

            if (m_RegisteredWeapon == equipped)
            {
                return;
            }

            if (m_RegisteredWeapon != null)
            {
                m_RegisteredWeapon.Register(null, null);
            }

            m_RegisteredWeapon = equipped;
            if (equipped != null)
            {
                ICharacterLocomotion locomotion = GetComponent<ICharacterLocomotion>();
                equipped.Register(gameObject, locomotion?.CameraController);
                SignalDispatcher.DispatchSignal(gameObject, "WeaponEquipped", equipped, equipped.transform, equipped.LeftHandTarget,
                    equipped.LeftElbowTarget, equipped.RightHandTarget, equipped.RightElbowTarget);
            }
            else
            {
                SignalDispatcher.DispatchSignal<CharacterWeapon, Transform, Transform, Transform, Transform, Transform>(gameObject, "WeaponEquipped", null, null, null, null, null, null);
            }
        }

        private CharacterWeapon GetWeapon(int id)
        {
            for (int i = 0; i < m_Weapons.Length; i++)
            {
                if (m_Weapons[i].ID == id)
                {
                    return m_Weapons[i];
                }
            }

            return null;
        }
    }
}
