/*
 * At a run start, builds two new shop items by cloning existing ones: a grapple item and a jet
 * item. Because done is never cleared, this happens at most once. For each item, Make picks the
 * first enabled item whose name matches a base name and whose prefab carries a script with one of
 * the strip prefixes. It copies that prefab under an inactive persistent holder, removes those
 * scripts, and clones the Item data and its price asset with new text and a scaled price. It then
 * attaches the new behaviour, tints the materials and registers the result through REPOLib. Any
 * exception is logged, and done stays set.
 */
using HarmonyLib;
using REPOLib.Modules;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TrioMod;

/// <summary>
/// Au début d'une partie, crée les nouveaux objets du magasin (grappin et
/// souffleur-fusée) en dupliquant des objets existants, puis les enregistre.
/// </summary>
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
internal static class CustomItems
{
    /// <summary>
    /// Set before the try block, so a failed build is not retried on later runs.
    /// </summary>
    private static bool done;
    private static GameObject holder;

    [HarmonyPriority(Priority.First)]
    private static void Postfix(StatsManager __instance)
    {
        if (done || !Plugin.ItemsEnabled.Value) return;
        // Returning here leaves done false, so a later run start can try again once the dictionary
        // is filled.
        if (RunManager.instance == null || __instance.itemDictionary.Count == 0) return;
        done = true;

        try
        {
            holder = new GameObject("TrioMod Prefabs");
            // Copies instantiated under this inactive parent stay inactive in the hierarchy, so
            // their scripts do not start. DontDestroyOnLoad keeps them across scenes.
            holder.SetActive(false); // jamais instancié directement en jeu
            Object.DontDestroyOnLoad(holder);

            var all = __instance.itemDictionary.Values.ToList();
            Make(all,
                baseNames: new[] { "Gun Handgun", "Handgun", "Gun" },
                stripPrefixes: new[] { "ItemGun" },
                assetName: "Item Trio Grappin", displayName: "Grappin",
                description: "Vise une surface et appuie sur [Utiliser] pour t'y propulser. Réappuie pour lâcher.",
                priceMult: Plugin.GrapplePrice.Value, behaviour: typeof(GrappleBehaviour),
                tint: new Color(0.2f, 0.9f, 1f));
            Make(all,
                baseNames: new[] { "Leaf Blower", "LeafBlower", "Orb Zero Gravity", "Orb" },
                stripPrefixes: new[] { "ItemLeafBlower", "ItemOrb" },
                assetName: "Item Trio Souffleur Fusee", displayName: "Souffleur-Fusée",
                description: "Maintiens [Utiliser] pour voler dans la direction où tu regardes. Se recharge tout seul.",
                priceMult: Plugin.JetpackPrice.Value, behaviour: typeof(JetpackBehaviour),
                tint: new Color(1f, 0.45f, 0.1f));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Création des nouveaux objets impossible : " + e);
        }
    }

    /// <summary>
    /// Duplique un objet existant pour en faire un nouvel objet : on garde le
    /// visuel, on retire ses scripts d'origine, puis on lui donne un nom, une
    /// description, un prix et un comportement propres.
    /// </summary>
    private static void Make(List<Item> items, string[] baseNames, string[] stripPrefixes,
        string assetName, string displayName, string description, float priceMult,
        System.Type behaviour, Color tint)
    {
        Item source = null;
        GameObject sourceGo = null;

        // Base names are tried in order, and an earlier name beats later ones. For example, "Gun
        // Handgun" is tried before the broader "Gun".
        foreach (string b in baseNames)
        {
            foreach (Item item in items)
            {
                if (item == null || item.disabled) continue;
                // Spaces and case are ignored, so "Leaf Blower" and "LeafBlower" both become
                // "leafblower".
                if (!item.name.Replace(" ", "").ToLower().Contains(b.Replace(" ", "").ToLower())) continue;

                GameObject candidate = item.prefab != null && item.prefab.IsValid() ? item.prefab.Prefab : null;
                if (candidate == null) continue;
                if (candidate.GetComponent<ItemAttributes>() == null) continue;
                // The source must carry a script to strip, so the copy loses the original
                // mechanism.
                if (!candidate.GetComponents<MonoBehaviour>().Any(m => m != null
                        && stripPrefixes.Any(p => m.GetType().Name.StartsWith(p)))) continue;

                source = item;
                sourceGo = candidate;
                break;
            }
            if (source != null) break;
        }

        if (source == null)
        {
            Plugin.Log.LogWarning($"Objet de base introuvable pour « {displayName} ».");
            return;
        }

        // 1) Prefab : copie du visuel, mécanismes hérités retirés.
        GameObject go = Object.Instantiate(sourceGo, holder.transform);
        go.name = assetName;
        // Searches the whole hierarchy, including inactive children. Longer type names are
        // destroyed first, and each removal is tried separately so one failure does not stop the
        // rest.
        foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true)
                     .Where(m => m != null && stripPrefixes.Any(p => m.GetType().Name.StartsWith(p)))
                     .OrderByDescending(m => m.GetType().Name.Length)
                     .ToList())
        {
            try { Object.DestroyImmediate(m, true); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Impossible de retirer {m.GetType().Name} : {e.Message}"); }
        }

        // 2) Item : clone des données, noms/descriptions, prix propre.
        Item data = Object.Instantiate(source);
        data.name = assetName;
        data.itemName = displayName;
        data.itemNameLocalized = null;
        data.description = description;
        data.disabled = false;

        // The price asset is cloned too, so scaling does not change the source's price. For
        // example, 1000–1500 with a multiplier of 1.5 becomes 1500–2250.
        Value newVal = Object.Instantiate(source.value);
        newVal.name = assetName + " Value";
        newVal.valueMin = source.value.valueMin * priceMult;
        newVal.valueMax = source.value.valueMax * priceMult;
        data.value = newVal;
        // Guarantees at least one in the shop.
        data.maxAmountInShop = Mathf.Max(1, source.maxAmountInShop);

        // 3) Branche tout ensemble.
        go.GetComponent<ItemAttributes>().item = data;
        // The new behaviour goes on the root of the copy.
        go.AddComponent(behaviour);
        Tint(go, tint);

        // A null result means registration failed, and that is logged.
        var registered = Items.RegisterItem(go.GetComponent<ItemAttributes>());
        Plugin.Log.LogInfo(registered != null
            ? $"Nouvel objet « {displayName} » créé (base : {source.name})."
            : $"Échec de l'enregistrement de « {displayName} ».");
    }

    /// <summary>Simple teinte visuelle, pour distinguer les nouveaux objets de leur modèle.</summary>
    private static void Tint(GameObject go, Color tint)
    {
        foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            // The array is modified and assigned back below, because changing the returned array
            // alone does not update the renderer.
            Material[] mats = mr.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // Each material is copied, so the shared originals keep their color.
                Material m = new Material(mats[i]);
                // Blends _Color halfway to the tint. For example, white with tint (0.2, 0.9, 1)
                // becomes (0.6, 0.95, 1).
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), tint, 0.5f));
                mats[i] = m;
            }
            mr.sharedMaterials = mats;
        }
    }
}
