/*
 * Shows the held TrioMod item's status line at the bottom of the screen. The item base class
 * keeps the local player's held item in a static field; OnGUI draws nothing while it is empty.
 * Moved unchanged out of TrioUI.cs, which stays out of the build.
 */
using UnityEngine;

namespace TrioMod;

/// <summary>Objet en main : affiche son texte d'état au bas de l'écran
/// (aucun objet : rien).</summary>
public class ItemHud : MonoBehaviour
{
    GUIStyle style;

    void OnGUI()
    {
        TrioItemBase item = TrioItemBase.HeldLocal;
        if (item == null) return;
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label)
                    { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            style.normal.textColor = new Color(1f, 0.9f, 0.6f);
        }
        GUI.Label(new Rect(0f, Screen.height * 0.78f, Screen.width, 30f), item.HudText(), style);
    }
}
