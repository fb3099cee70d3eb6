// Stand-in for TextMeshPro (TMPro): not the real package; texts keep their text, colour and font asset.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    /// <summary>A font asset whose glyphs are the characters it was made with.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        readonly HashSet<char> characters;
        public TMP_FontAsset(string characterSet) { characters = new HashSet<char>(characterSet); }
        public bool HasCharacter(char character, bool searchFallbacks = false) => characters.Contains(character);
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public TMP_FontAsset font { get; set; }
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
