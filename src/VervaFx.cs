/*
 * Set writes or removes one float in the shared tree and marks the tree dirty only when something
 * changed. Calling it every tick with the same level therefore causes no resend. Get reads 0 for a
 * missing entity, tree or key.
 */
using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace AlvoLor;

// Effect levels that the client reads. The server stores them by key in a tree on the entity's
// watched attributes, for example "choke", "nod", "drowsy" and "morok". A level of zero or less
// removes its key.
public static class VervaFx
{
    public const string Key = "alvolorFx";

    public static void Set(Entity e, string k, float v)
    {
        var t = e.WatchedAttributes.GetOrAddTreeAttribute(Key);
        if (v <= 0f)
        {
            if (!t.HasAttribute(k)) return;
            t.RemoveAttribute(k);
        }
        else
        {
            // A value within 0.0001 of the stored one counts as unchanged.
            if (t.HasAttribute(k) && Math.Abs(t.GetFloat(k) - v) < 0.0001f) return;
            t.SetFloat(k, v);
        }
        e.WatchedAttributes.MarkPathDirty(Key);
    }

    public static float Get(Entity e, string k) => e?.WatchedAttributes?.GetTreeAttribute(Key)?.GetFloat(k) ?? 0f;
}
