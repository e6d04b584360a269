/*
 * Stores a herbal extract on a rag stack as a tree under alvolor, with one subtree per extract
 * holding dose, expiry in calendar hours and the soaking player's uid. SoakOf reports the first
 * extract not yet expired, and the tooltip lists each extract as dry or soaked with whole hours
 * left. A clean rag has no entries. The coat action is a hotkey, whose binding the tooltip shows
 * when one exists.
 */
using System;
using System.Text;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace AlvoLor
{
    public class ItemVervaRag : Item
    {
        // обмакнуть тряпку в траву: вытяжка заходит под alvolor, прежние следы на ней стираются
        public static void Soak(ItemStack s, string verva, double untilHours, string byUid)
        {
            // Removing the whole tree first leaves only the newly soaked extract.
            s.Attributes.RemoveAttribute("alvolor");
            var v = s.Attributes.GetOrAddTreeAttribute("alvolor").GetOrAddTreeAttribute(verva);
            v.SetFloat("dose", 1f);
            v.SetDouble("until", untilHours);
            if (byUid != null) v.SetString("by", byUid);
        }

        public static string SoakOf(ItemStack s, IWorldAccessor w)
        {
            // Returns null for a null stack or any non-rag item.
            if (!(s?.Collectible is ItemVervaRag)) return null;
            foreach (var (verva, v) in VervaStamp.Entries(s))
                if (v.GetDouble("until") >= (w?.Calendar?.TotalHours ?? 0)) return verva;
            return null;
        }

        public static void Dry(ItemStack s) => VervaStamp.Clear(s);

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            if (inSlot?.Itemstack is not { } s) return;
            double now = world?.Calendar?.TotalHours ?? 0;
            var entries = VervaStamp.Entries(s);
            if (entries.Count == 0) { dsc.AppendLine(Lang.Get("alvolor:rag-clean")); return; }
            foreach (var (verva, v) in entries)
            {
                // Falls back to the raw extract key when it has no registered name.
                string name = AlvoLorSystem.Get(verva)?.Name() ?? verva;
                double until = v.GetDouble("until", 0);
                // Example: expiry 100.2 h, now 98 h gives Math.Ceiling(2.2) = 3 hours shown.
                dsc.AppendLine(until < now ? Lang.Get("alvolor:rag-dry", name)
                    : Lang.Get("alvolor:rag-soaked", name, Math.Ceiling(until - now)));
            }
            // Only a client API has input, so on the server key is null and no key line is added;
            // it is also skipped when the hotkey is unbound.
            string key = (api as ICoreClientAPI)?.Input?.GetHotKeyByCode("alvolorcoat")?.CurrentMapping?.ToString();
            if (!string.IsNullOrEmpty(key)) dsc.AppendLine(Lang.Get("alvolor:rag-key", key));
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            // Coating is triggered by the alvolorcoat hotkey, not a mouse button.
            return new WorldInteraction[]
            {
                new() { ActionLangCode = "alvolor:heldhelp-rag-coat", HotKeyCode = "alvolorcoat", MouseButton = EnumMouseButton.None }
            }.Append(base.GetHeldInteractionHelp(inSlot));
        }
    }
}
