// Stand-in for the REPOLib mod (REPOLib.Modules): not the real mod; registers an item into the game's shop.
namespace REPOLib.Modules
{
    public static class Items
    {
        /// <summary>Points the item at its prefab and puts it into the game's item dictionary, so the shop offers it;
        /// null when the item has no data or its name is taken.</summary>
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes != null ? itemAttributes.item : null;
            StatsManager stats = StatsManager.instance;
            if (item == null || stats == null || stats.itemDictionary.ContainsKey(item.name)) return null;
            item.prefab = new PrefabRef(itemAttributes.gameObject);
            stats.itemDictionary[item.name] = item;
            return item;
        }
    }
}
