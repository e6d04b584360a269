/*
 * A right click with the notebook in hand opens a reading dialog on the client, while Shift or a
 * repeated event passes to default item handling.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace AlvoLor
{
    /// <summary>
    /// Тетрадь: правый клик в руке открывает окно чтения, с Shift —
    /// обычное действие.
    /// </summary>
    public class ItemVervaBook : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (!firstEvent || byEntity.Controls.ShiftKey)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }
            // Default handling is stopped on both sides, but only the client opens the window.
            handling = EnumHandHandling.PreventDefault;
            var capi = api as ICoreClientAPI;
            // The server side and an empty slot stop here.
            if (capi == null || slot.Itemstack == null) return;
            // Errors while opening are logged rather than thrown, so a failing dialog does not
            // break the interaction.
            try { GuiDialogVervaBook.Open(capi, slot.Itemstack); }
            catch (Exception e) { capi.Logger.Error("[alvolor] книга: {0}", e); }
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
            => ArrayExtensions.Append(new WorldInteraction[] { new WorldInteraction
            {
                ActionLangCode = "alvolor:heldhelp-read",
                MouseButton = EnumMouseButton.Right,
            } }, base.GetHeldInteractionHelp(inSlot));
    }
}
