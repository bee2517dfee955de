/*
 * Weapon pickup taken only when the touching player has a CharacterInventory whose TryPickUpWeapon
 * accepts m_WeaponToPickup. Otherwise CanPickup returns false and MPPickup leaves it in the world
 * untouched.
 */
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{
    public class CharacterWeaponPickup : MPPickup
    {
        [Tooltip("The weapon to pickup.")]
        [SerializeField] CharacterWeapon m_WeaponToPickup;
        [Tooltip("Should the weapon be equipped on pickup?")]
        [SerializeField] bool m_EquipOnPickup = true;

        protected override bool CanPickup(NetworkObject player)
        {
            if (player.TryGetComponent(out CharacterInventory inventory) && inventory.TryPickUpWeapon(m_WeaponToPickup, m_EquipOnPickup))
                    return true;

            return false;
        }
    }

}
