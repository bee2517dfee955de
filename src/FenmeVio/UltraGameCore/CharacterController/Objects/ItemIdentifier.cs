using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Objects
{
    /// <summary>
    /// Marks an object with the item id that ItemIdentifierManager finds it by.
    /// </summary>
    public class ItemIdentifier : MonoBehaviour
    {
        [SerializeField] private int m_ItemID;

        public int ItemID => m_ItemID;
    }
}
