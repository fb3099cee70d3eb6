/*
 * Shows, while the map is open in a level, how many valuables remain undiscovered and how much of
 * their total value has been found. Update rescans the valuable list every 0.5 s with the map open
 * and every 2 s otherwise, and caches counts and sums in fields that OnGUI only reads. Values are
 * kept per object for the whole level, so an object that leaves the list still counts toward both
 * sums. The cache is cleared on each scene load.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrioMod
{
    /// <summary>
    /// Sur la carte, rappeler combien d'objets restent à découvrir et la valeur déjà trouvée.
    /// Le compteur se remet à zéro à chaque niveau.
    /// </summary>
    public class MapCounter : MonoBehaviour
    {
        private float nextCount;
        private int hidden, total;
        private float foundValue, totalValue;
        // valeur de chaque objet, notée dès qu'elle est fixée, et s'il a déjà été trouvé
        private readonly Dictionary<int, (float value, bool found)> seen = new();
        private GUIStyle style, shadow;

        private static bool MapOpen => Map.Instance != null && Map.Instance.Active && SemiFunc.RunIsLevel();

        /// <summary>
        /// Clears the per-level value history when a new scene loads.
        /// </summary>
        private void Awake() => SceneManager.sceneLoaded += (_, _) => seen.Clear();

        private void Update()
        {
            if (!Plugin.MapCounterEnabled.Value || !SemiFunc.RunIsLevel() || Time.time < nextCount) return;
            // Because of this throttle, opening the map can show counts up to 2 s old until the
            // next scan.
            nextCount = Time.time + (MapOpen ? 0.5f : 2f); // plus fréquent quand la carte est ouverte
            ValuableDirector vd = ValuableDirector.instance;
            if (vd == null) return;
            // Counts are rebuilt from the current list on each scan, while the values come from
            // the lasting seen map.
            hidden = total = 0;
            foreach (ValuableObject v in vd.valuableList)
            {
                if (v == null) continue;
                total++;
                if (!v.discovered) hidden++;
                // Records objects only once their value is set, so unpriced items add nothing to
                // either sum.
                if (v.dollarValueSet)
                {
                    int id = v.GetInstanceID();
                    // Keeps an earlier found flag even if the object no longer reports itself as
                    // discovered.
                    bool found = v.discovered || (seen.TryGetValue(id, out var p) && p.found);
                    seen[id] = (v.dollarValueOriginal, found);
                }
            }
            foundValue = totalValue = 0f;
            // Sums over seen, not the current list, so destroyed items still count toward found
            // and total value.
            foreach (var (value, found) in seen.Values) { totalValue += value; if (found) foundValue += value; }
        }

        // "$3.4k" / "$271k"
        private static string Money(float v) => v < 1000f
            ? Mathf.RoundToInt(v).ToString()
            : (v / 1000f).ToString(v >= 100000f ? "0" : "0.#", CultureInfo.InvariantCulture) + "k";

        private void OnGUI()
        {
            // Nothing is drawn before the first scan finds any valuables.
            if (!Plugin.MapCounterEnabled.Value || !MapOpen || total == 0) return;
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter, richText = true };
                style.normal.textColor = Color.white;
                shadow = new GUIStyle(style);
                shadow.normal.textColor = Color.black;
            }
            string col = hidden == 0 ? "#7CFC7C" : "#FFD24A";
            string count = hidden == 0
                ? $"<color={col}>Tous les objets ont été trouvés ! ({total})</color>"
                : $"<color={col}>{hidden}</color> objet{(hidden > 1 ? "s" : "")} pas encore scanné{(hidden > 1 ? "s" : "")} / {total}";
            // The value line is left empty when no object has a value yet, and then it is not
            // drawn.
            string money = totalValue > 0f ? "Valeur trouvée : <color=#7CFC7C>$" + Money(foundValue) + "</color> / $" + Money(totalValue) : "";
            Draw(new Rect(0f, 18f, Screen.width, 32f), count);
            if (money.Length > 0) Draw(new Rect(0f, 50f, Screen.width, 32f), money);
        }

        private void Draw(Rect r, string text)
        {
            // Strips the rich-text tags for the shadow copy, offset by 2 px, since color tags
            // would override its black text.
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), Regex.Replace(text, "<.*?>", ""), shadow);
            GUI.Label(r, text, style);
        }
    }
}
