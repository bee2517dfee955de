// Stand-in for the character customizer asset's saved look: the name and the chosen hair and apparel.
using System;
using System.Collections.Generic;

namespace CC
{
    [Serializable]
    public class CC_CharacterData
    {
        public string CharacterName = "Player";
        public List<string> HairNames = new List<string>();
        public List<string> ApparelNames = new List<string>();
    }
}
