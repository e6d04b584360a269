// Stand-in game engine: players, their inventories and entity animations.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    /// <summary>A player as one side knows it.</summary>
    public class GamePlayer : IServerPlayer, IClientPlayer, IWorldPlayerData
    {
        readonly GameSide side;
        public GamePlayer(GameSide side, string uid, string name)
        {
            this.side = side;
            PlayerUID = uid;
            PlayerName = name;
            Inventory = new PlayerInventory(this);
        }
        public EntityPlayer Entity { get; set; }
        public string PlayerUID { get; }
        public string PlayerName { get; }
        public readonly PlayerInventory Inventory;
        public IPlayerInventoryManager InventoryManager => Inventory;
        public IWorldPlayerData WorldData => this;
        public BlockSelection CurrentBlockSelection { get; set; }
        public EntitySelection CurrentEntitySelection { get; set; }
        public EnumClientState ConnectionState { get; set; } = EnumClientState.Connected;
        public string LanguageCode => "en";
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public EntityControls EntityControls => Entity?.Controls;
        public GameSide Side => side;
        /// <summary>On the server: the player's watched attributes while away.</summary>
        public Vintagestory.API.Datastructures.ITreeAttribute SavedWatched;

        /// <summary>Chat from the server reaches the player's client (printed when it is the own player).</summary>
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            if (side.Side == EnumAppSide.Server && side.Game.OwnPlayerUid == PlayerUID) side.Game.Print("[chat] " + message);
        }
        public override string ToString() => PlayerName;
    }

    /// <summary>Ten hotbar slots (the active one is the right hand) and the left hand.</summary>
    public class PlayerInventory : IPlayerInventoryManager, IHandsInventoryManager
    {
        readonly GamePlayer player;
        public readonly InventoryGeneric Hotbar, Offhand;
        public int ActiveSlot;
        public PlayerInventory(GamePlayer player)
        {
            this.player = player;
            Hotbar = new InventoryGeneric(10, "hotbar-" + player.PlayerUID, null);
            Offhand = new InventoryGeneric(1, "offhand-" + player.PlayerUID, null);
        }
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlot];
        public ItemSlot LeftHandSlot => Offhand[0];
        public IEnumerable<ItemSlot> AllSlots => Hotbar.Concat(Offhand);

        /// <summary>Merges into like stacks of the hotbar, then into its empty slots.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null) return false;
            var src = new DummySlot(itemstack);
            foreach (var slot in Hotbar.Where(s => !s.Empty).Concat(Hotbar.Where(s => s.Empty)))
            {
                src.TryPutInto(player.Side.World, slot, src.StackSize);
                if (src.Empty) return true;
            }
            return false;
        }
        public void BroadcastHotbarSlot() { }
        public object OpenInventory(IInventory inventory) => (inventory as InventoryBase)?.Open(player);
        public object CloseInventory(IInventory inventory) => (inventory as InventoryBase)?.Close(player);
    }

    /// <summary>The animations an entity is playing, by code; only codes its type knows can start.</summary>
    public class AnimationManager : IAnimationManager
    {
        readonly Entity entity;
        public readonly HashSet<string> Active = new();
        /// <summary>On a client copy: the server's animations last received.</summary>
        public readonly HashSet<string> FromServer = new();
        public AnimationManager(Entity entity) { this.entity = entity; }
        public bool StartAnimation(string configCode)
        {
            if (configCode == null || entity.Properties?.Client?.AnimationsByMetaCode?.ContainsKey(configCode) != true) return false;
            Active.Add(configCode);
            return true;
        }
        public void StopAnimation(string code) { if (code != null) Active.Remove(code); }
        public bool IsAnimationActive(params string[] anims) => anims.Any(Active.Contains);
    }
}
