/*
 * Protobuf message contracts for rag coating: a two-integer request, and a state snapshot with
 * step, total, time left, total time and mistakes.
 */
using LHCore.Ui;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace AlvoLor
{
    [ProtoContract] public class RagCoatMsg { [ProtoMember(1)] public int Kind; [ProtoMember(2)] public int Dir; }
    [ProtoContract] public class RagStateMsg
    {
        [ProtoMember(1)] public bool Active;
        [ProtoMember(2)] public int Next;
        /// <summary>
        /// Protobuf matches fields by tag, so Total keeps tag 7 despite its position and no tag may
        /// be renumbered.
        /// </summary>
        [ProtoMember(7)] public int Total;
        [ProtoMember(3)] public int Step;
        [ProtoMember(4)] public int MsLeft;
        [ProtoMember(5)] public int Mistakes;
        [ProtoMember(6)] public int MsTotal;
    }
}
