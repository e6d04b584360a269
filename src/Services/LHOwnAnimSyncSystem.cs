/*
 * Syncs the own player's held-use animations with the registered code prefixes to the server and
 * the other clients. For now it only keeps the prefixes; Register may be called more than once.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace AlvoLor.Services
{
    public class LHOwnAnimSyncSystem : ModSystem
    {
        static readonly HashSet<string> prefixes = new();

        public static void Register(string[] animCodePrefixes)
        {
            if (animCodePrefixes == null) return;
            foreach (var p in animCodePrefixes) prefixes.Add(p);
        }
    }
}
