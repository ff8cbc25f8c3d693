// Stand-in for REPOLib's item registry (REPOLib.Modules): the shop's list of items that mods add.
// Not REPOLib's code; written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly ManualLogSource log = new("REPOLib");
        private static readonly List<ItemAttributes> registered = new();

        public static IReadOnlyList<ItemAttributes> RegisteredItems => registered;

        // Adds the item to the shop and hands it back; null, with the reason logged, when it can't.
        public static ItemAttributes RegisterItem(ItemAttributes itemAttributes)
        {
            if (itemAttributes == null || itemAttributes.item == null)
            {
                log.LogError("Failed to register item: the ItemAttributes or its Item is missing.");
                return null;
            }
            if (registered.Any(i => i.item.itemName == itemAttributes.item.itemName))
            {
                log.LogError($"Failed to register item \"{itemAttributes.item.itemName}\": an item of that name is already registered.");
                return null;
            }
            registered.Add(itemAttributes);
            return itemAttributes;
        }

        // The host starts each session with an empty shop.
        public static void Clear() => registered.Clear();
    }
}
