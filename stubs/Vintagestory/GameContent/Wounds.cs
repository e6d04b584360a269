// Stand-in for the game's wounds (Vintagestory.GameContent): bleeding after a blade's hit, burning while standing in fire.
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

namespace Vintagestory.GameContent
{
    public static class Wounds
    {
        /// <summary>A weapon whose attributes hold "bleeding" { damage, seconds, ticks } opens a bleeding wound on the hit entity.</summary>
        public static void Bleed(Entity target, ItemStack weapon)
        {
            var b = weapon?.Collectible.Attributes?["bleeding"];
            if (b == null || !b.Exists || !target.Alive) return;
            target.GetBehavior<EntityBehaviorHealth>()?.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Injury, 0,
                b["damage"].AsFloat(1), TimeSpan.FromSeconds(b["seconds"].AsFloat(4)), b["ticks"].AsInt(2), EnumDamageOverTimeEffectType.Bleeding);
        }

        /// <summary>Called once a second: every entity standing in a fire block takes 1 fire damage.</summary>
        public static void Burn(GameWorld world)
        {
            foreach (var e in world.LoadedEntities.Values.Where(e => e.Alive).ToList())
                if (e.BlockAt(0) is BlockFire)
                    e.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Block, Type = EnumDamageType.Fire }, 1);
        }
    }
}
