/*
 * ScriptableObject asset with an item's display data. DisplayNameFull joins article and name with
 * a space, so "a" and "Sword" give "a Sword".
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{
    [System.Serializable]
    public class ItemType : ScriptableObject
    {
        public string DisplayName;
        public string Description;
        public Texture2D Icon;
        public string IndefiniteArticle = "a";

        public string DisplayNameFull => IndefiniteArticle + " " + DisplayName;
    }
}
