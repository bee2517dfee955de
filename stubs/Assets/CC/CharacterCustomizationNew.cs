// Stand-in for the character customizer asset's customizer (the project's copy with network hooks): keeps, loads and applies a look.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CC
{
    public class CharacterCustomizationNew : MonoBehaviour
    {
        public CC_CharacterData StoredCharacterData = new CC_CharacterData();

        // Typed as MonoBehaviour, and called by message, so that this compiles while NetworkCharacterCustomizer is not yet built.
        private MonoBehaviour m_NetworkCharacterCustomizer;

        public void SetNetworkCharacterCustomizer(MonoBehaviour networkCharacterCustomizer)
        {
            m_NetworkCharacterCustomizer = networkCharacterCustomizer;
        }

        /// <summary>
        /// Loads the saved look of StoredCharacterData.CharacterName (the file CharacterName.json in
        /// persistentDataPath/CharacterCustomizer; without one the stored look stays), applies it and
        /// hands it to the network customizer.
        /// </summary>
        public void LoadCharacterDataAndThenSend()
        {
            string path = Path.Combine(Application.persistentDataPath, "CharacterCustomizer", StoredCharacterData.CharacterName + ".json");
            if (File.Exists(path)) StoredCharacterData = JsonUtility.FromJson<CC_CharacterData>(File.ReadAllText(path));
            ApplyCharacterVars(StoredCharacterData);
            if (m_NetworkCharacterCustomizer != null) m_NetworkCharacterCustomizer.SendMessage("OnCharacterDataLoaded", StoredCharacterData);
        }

        /// <summary>Shows, under the child objects "Hair" and "Apparel", the options the look names, and hides the others.</summary>
        public void ApplyCharacterVars(CC_CharacterData characterData)
        {
            StoredCharacterData = characterData;
            ShowOptions(transform.Find("Hair"), characterData.HairNames);
            ShowOptions(transform.Find("Apparel"), characterData.ApparelNames);
        }

        private static void ShowOptions(Transform options, List<string> chosen)
        {
            if (options == null) return;
            foreach (Transform option in options)
                option.gameObject.SetActive(chosen.Contains(option.name));
        }
    }
}
