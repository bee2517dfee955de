/*
 * Item type asset describing a bank of units. It holds which UnitType is banked, the capacity (10
 * by default), whether the bank reloads or is removed when depleted, and a category and grip kind,
 * all exposed read-only through properties.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{
    [System.Serializable]
    public class UnitBankType : ItemType
    {
        [SerializeField] private UnitType m_Unit;
        [SerializeField] int m_Capacity = 10;
        [SerializeField] bool m_IsReloadable = true;
        [SerializeField] bool m_RemoveWhenDepleted = false;
        [SerializeField] Type m_UnitType = Type.Custom;
        [SerializeField] Grip m_GripType = Grip.Custom;
        public UnitType Unit => m_Unit;
        public int Capacity => m_Capacity;
        public bool IsReloadable => m_IsReloadable;
        public bool RemoveWhenDepleted => m_RemoveWhenDepleted;
        /// <summary>
        /// The UnitType property returns the Type category enum, not the banked asset; Unit returns
        /// that.
        /// </summary>
        public Type UnitType => m_UnitType;
        public Grip GripType => m_GripType;
        public enum Type
        {
            Custom,
            Firearm,
            Melee,
            Thrown
        }

        public enum Grip
        {
            Custom,
            OneHanded,
            TwoHanded,
            TwoHandedHeavy
        }
    }
}
