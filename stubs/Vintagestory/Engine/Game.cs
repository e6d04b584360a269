// Stand-in game engine: starts a server and a client in one process with the mods, runs the ticks, carries
// state from server to client and passes the player's input to both sides, client first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    /// <summary>
    /// Runs a server side and a client side in one process. Post queues work for the other side and
    /// Flush runs it at once, where the game's server and client would exchange packets. Sync
    /// copies entities, dirty watched attributes, server animations and the own player's stacks
    /// straight into the client's objects. The input methods act on the client first, then on the
    /// server.
    /// </summary>
    public class StandInGame : IDisposable
    {
        public const float TickSeconds = 0.05f;
        public readonly AssetStore Assets;
        public readonly GameCalendar Calendar;
        public ServerSide Server { get; private set; }
        public ClientSide Client { get; private set; }
        public long ElapsedMilliseconds { get; private set; }
        public long Frame { get; private set; }
        public string OwnPlayerUid;
        /// <summary>Everything the player would read: chat, notices, drops and log lines.</summary>
        public readonly List<string> Lines = new();
        public Action<string> Sink;
        /// <summary>Called after each tick (the example watches the hold bar with it).</summary>
        public event Action Ticked;
        readonly List<Assembly> mods;
        readonly Queue<Action> posted = new();
        long nextEntityId = 1;

        public StandInGame(IEnumerable<Assembly> modAssemblies, IEnumerable<string> assetRoots)
        {
            mods = modAssemblies.ToList();
            Assets = new AssetStore(assetRoots);
            Calendar = new GameCalendar(this);
        }

        public void Print(string line) { Lines.Add(line); Sink?.Invoke(line); }
        /// <summary>Queues work for the other side (network traffic); Flush delivers it.</summary>
        public void Post(Action a) => posted.Enqueue(a);
        public void Flush()
        {
            // Unlike network delivery, queued actions run synchronously inside this loop, and
            // anything past 10000 actions in one Flush stays queued for the next call.
            for (int guard = 0; posted.Count > 0 && guard < 10000; guard++)
            {
                var a = posted.Dequeue();
                try { a(); } catch (Exception e) { Print("[Error] " + e); }
            }
        }

        // ---- start ----
        public void Start()
        {
            Loader.LoadLang(Assets);
            Server = new ServerSide(this);
            StartSide(Server);
            Client = new ClientSide(this);
            StartSide(Client);
        }

        static void RegisterGameClasses(GameSide side)
        {
            var r = side.Registry;
            r.ItemClasses["ItemFirestarter"] = typeof(ItemFirestarter);
            r.BlockClasses["BlockLiquidContainerTopOpened"] = typeof(BlockLiquidContainerTopOpened);
            r.BlockClasses["BlockMeal"] = typeof(BlockMeal);
            r.BlockClasses["BlockCookedContainerBase"] = typeof(BlockCookedContainerBase);
            r.BlockClasses["BlockFire"] = typeof(BlockFire);
            r.BlockClasses["BlockGroundStorage"] = typeof(BlockGroundStorage);
            r.BlockEntityClasses["Bucket"] = typeof(BlockEntityBucket);
            r.BlockEntityClasses["GroundStorage"] = typeof(BlockEntityGroundStorage);
            r.BlockEntityClasses["GenericTypedContainer"] = typeof(BlockEntityGenericTypedContainer);
            r.EntityClasses["EntityPlayer"] = typeof(EntityPlayer);
            r.EntityClasses["EntityAgent"] = typeof(EntityAgent);
            r.EntityBehaviors["health"] = typeof(EntityBehaviorHealth);
            r.EntityBehaviors["hunger"] = typeof(EntityBehaviorHunger);
            r.EntityBehaviors["breathe"] = typeof(EntityBehaviorBreathe);
            r.EntityBehaviors["bodytemperature"] = typeof(EntityBehaviorBodyTemperature);
            r.EntityBehaviors["taskai"] = typeof(EntityBehaviorTaskAI);
        }

        void Each(GameSide side, Action<ModSystem> a)
        {
            foreach (var s in side.Systems)
                try { a(s); } catch (Exception e) { side.Logger.Error("Mod system {0} failed: {1}", s.GetType().Name, e); }
        }

        void StartSide(GameSide side)
        {
            RegisterGameClasses(side);
            foreach (var t in mods.SelectMany(a => a.GetTypes()).Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract))
                side.Systems.Add((ModSystem)Activator.CreateInstance(t));
            Each(side, s => s.Start(side));
            Loader.LoadCollectibles(side);
            Loader.LoadEntityTypes(side);
            Loader.LoadGridRecipes(side);
            Each(side, s => s.AssetsLoaded(side));
            Each(side, s => s.AssetsFinalize(side));
            foreach (var c in side.GameWorld.Collectibles) c.OnLoaded(side);
            if (side is ServerSide server)
            {
                Each(side, s => s.StartServerSide(server));
                server.EventApi.FireRunPhase(EnumServerRunPhase.LevelFinalize);
            }
            else
            {
                var client = (ClientSide)side;
                Each(side, s => s.StartClientSide(client));
                new HudHotbar(client).TryOpen();
                new HudStatbar(client).TryOpen();
                client.EventApi.FireLevelFinalize();
            }
            Flush();
        }

        // ---- players and entities ----
        /// <summary>A player joins the server; the first one is the player at this client.</summary>
        public GamePlayer Join(string name, double x = 0, double y = 1, double z = 0)
        {
            string uid = "uid-" + name.ToLowerInvariant();
            var sp = Server.PlayerNamed(uid) ?? (Server.GameWorld.Players[uid] = new GamePlayer(Server, uid, name));
            OwnPlayerUid ??= uid;
            var e = (EntityPlayer)Server.CreateEntity(new AssetLocation("game:player"), nextEntityId++);
            e.PlayerUID = uid;
            e.Pos.SetPos(x, y, z);
            if (sp.SavedWatched != null) e.WatchedAttributes.ReplaceWith(sp.SavedWatched);
            Server.InitBehaviors(e);
            sp.Entity = e;
            sp.ConnectionState = EnumClientState.Connected;
            var cp = Client.PlayerNamed(uid) ?? (Client.GameWorld.Players[uid] = new GamePlayer(Client, uid, name));
            if (uid == OwnPlayerUid) Client.OwnPlayer = cp;
            Server.AddEntity(e, sp.SavedWatched == null);
            Server.EventApi.FirePlayerJoin(sp);
            Sync();
            sp.ConnectionState = cp.ConnectionState = EnumClientState.Playing;
            Server.EventApi.FirePlayerNowPlaying(sp);
            Flush();
            Sync();
            return sp;
        }

        /// <summary>The player leaves: the server keeps the entity's watched attributes for the next join.</summary>
        public void Leave(string uid)
        {
            var sp = Server.PlayerNamed(uid);
            if (sp?.Entity == null) return;
            Server.EventApi.FirePlayerDisconnect(sp);
            sp.SavedWatched = sp.Entity.WatchedAttributes.Clone();
            sp.ConnectionState = EnumClientState.Offline;
            Server.RemoveEntity(sp.Entity, EnumDespawnReason.Disconnect);
            sp.Entity = null;
            Flush();
            Sync();
        }

        /// <summary>A creature of an entities/ type, placed and announced to the spawn listeners.</summary>
        public Entity Spawn(AssetLocation code, double x, double y, double z)
        {
            var e = Server.CreateEntity(code, nextEntityId++);
            e.Pos.SetPos(x, y, z);
            Server.InitBehaviors(e);
            Server.AddEntity(e, true);
            Flush();
            Sync();
            return e;
        }

        public long NewEntityId() => nextEntityId++;

        // ---- ticks ----
        public void Tick()
        {
            ElapsedMilliseconds += (long)(TickSeconds * 1000);
            Frame++;
            Server.EventApi.RunDue(ElapsedMilliseconds);
            foreach (var e in Server.GameWorld.LoadedEntities.Values.ToList()) e.OnGameTick(TickSeconds);
            if (Frame % 20 == 0) { UpdatePerishables(); Wounds.Burn(Server.GameWorld); }
            hold?.Step(TickSeconds);
            Flush();
            Client.EventApi.RunDue(ElapsedMilliseconds);
            Client.RenderFrame(TickSeconds);
            Flush();
            Sync();
            Ticked?.Invoke();
        }

        public void RunSeconds(double seconds)
        {
            for (long n = (long)Math.Round(seconds / TickSeconds); n > 0; n--) Tick();
        }

        /// <summary>The server ages what players carry once a second.</summary>
        void UpdatePerishables()
        {
            foreach (var p in Server.GameWorld.Players.Values.Where(p => p.Entity != null))
                foreach (var slot in p.Inventory.AllSlots)
                    if (slot.Itemstack?.Collectible.TransitionableProps != null) slot.Itemstack.Collectible.UpdateAndGetTransitionStates(Server.World, slot);
        }

        // ---- server → client ----
        /// <summary>New and changed entities, watched attributes marked dirty, the players' stacks and others' animations reach the client.</summary>
        public void Sync()
        {
            var sw = Server.GameWorld;
            var cw = Client.GameWorld;
            foreach (var se in sw.LoadedEntities.Values.ToList())
            {
                // Dropped item entities are never copied, so the client does not see them, while
                // the game does send them to clients.
                if (se is EntityItem) continue;
                if (cw.GetEntityById(se.EntityId) is not Entity ce)
                {
                    ce = Client.CreateEntity(se.Code, se.EntityId);
                    if (ce is EntityPlayer cpl) cpl.PlayerUID = ((EntityPlayer)se).PlayerUID;
                    ce.WatchedAttributes.ReplaceWith(se.WatchedAttributes);
                    Client.InitBehaviors(ce);
                    Client.AddEntity(ce, false);
                    if (ce is EntityPlayer pe && Client.PlayerNamed(pe.PlayerUID) is { } owner) owner.Entity = pe;
                }
                ce.Pos.SetPos(se.Pos.X, se.Pos.Y, se.Pos.Z);
                ce.Pos.Dimension = se.Pos.Dimension;
                if (se.WatchedAttributes.Dirty)
                {
                    ce.WatchedAttributes.ReplaceWith(se.WatchedAttributes);
                    se.WatchedAttributes.Dirty = false;
                }
                if (ce is not EntityPlayer { PlayerUID: var u } || u != OwnPlayerUid)
                {
                    // only the server's changes are sent, so animations the client started itself stay
                    var active = ((AnimationManager)se.AnimManager).Active;
                    var mine = (AnimationManager)ce.AnimManager;
                    if (!mine.FromServer.SetEquals(active))
                    {
                        mine.Active.ExceptWith(mine.FromServer.Except(active));
                        mine.Active.UnionWith(active);
                        mine.FromServer.Clear();
                        mine.FromServer.UnionWith(active);
                    }
                }
            }
            foreach (var ce in cw.LoadedEntities.Values.ToList())
                if (sw.GetEntityById(ce.EntityId) == null)
                {
                    Client.RemoveEntity(ce, EnumDespawnReason.Removed);
                    if (ce is EntityPlayer pe && Client.PlayerNamed(pe.PlayerUID) is { } owner && owner.Entity == pe) owner.Entity = null;
                }
            var sp = Server.PlayerNamed(OwnPlayerUid);
            var cp = Client.OwnPlayer;
            if (sp == null || cp == null) return;
            var from = sp.Inventory.AllSlots.ToList();
            var to = cp.Inventory.AllSlots.ToList();
            for (int i = 0; i < from.Count; i++)
                if (!SameStack(from[i].Itemstack, to[i].Itemstack))
                {
                    var copy = from[i].Itemstack?.Clone();
                    if (copy != null && !copy.ResolveBlockOrItem(cw)) copy = null;
                    to[i].Itemstack = copy;
                }
        }

        static bool SameStack(ItemStack a, ItemStack b)
            => a == null ? b == null : b != null && a.StackSize == b.StackSize && a.Equals(null, b);

        // ---- input ----
        GamePlayer OwnOn(GameSide side) => side.PlayerNamed(OwnPlayerUid);

        public void Look(BlockPos pos, BlockFacing face)
        {
            foreach (GameSide side in new GameSide[] { Client, Server })
            {
                OwnOn(side).CurrentBlockSelection = pos == null ? null : new BlockSelection { Position = pos.Copy(), Face = face ?? BlockFacing.UP, HitPosition = new Vec3d(0.5, 0.5, 0.5) };
                OwnOn(side).CurrentEntitySelection = null;
            }
        }

        public void LookEntity(long id)
        {
            foreach (GameSide side in new GameSide[] { Client, Server })
            {
                OwnOn(side).CurrentBlockSelection = null;
                var e = side.GameWorld.GetEntityById(id);
                OwnOn(side).CurrentEntitySelection = e == null ? null : new EntitySelection { Entity = e };
            }
        }

        public void Sneak(bool on)
        {
            foreach (GameSide side in new GameSide[] { Client, Server })
            {
                var c = OwnOn(side).Entity.Controls;
                c.Sneak = c.ShiftKey = on;
            }
            Client.FireInWorldAction(EnumEntityAction.Sneak, on);
        }

        /// <summary>One side's part of a held right button.</summary>
        class HandUse
        {
            public GameSide Side;
            public GamePlayer Player;
            public ItemSlot Slot;
            public BlockSelection BlockSel;
            public EntitySelection EntitySel;
            public bool Holding;
            public string Anim;
        }

        class Hold
        {
            public float Seconds;
            public readonly List<HandUse> Uses = new();
            public void Step(float dt)
            {
                Seconds += dt;
                foreach (var u in Uses.Where(u => u.Holding))
                {
                    var c = u.Slot.Itemstack?.Collectible;
                    if (c == null) { u.Holding = false; continue; }
                    if (!c.OnHeldInteractStep(Seconds, u.Slot, u.Player.Entity, u.BlockSel, u.EntitySel))
                    {
                        u.Holding = false;
                        u.Slot.Itemstack?.Collectible.OnHeldInteractStop(Seconds, u.Slot, u.Player.Entity, u.BlockSel, u.EntitySel);
                    }
                }
            }
        }
        Hold hold;

        /// <summary>The right button held for that long, then released: block first (unless sneaking), else the held item; nothing when the client's action handlers stop the press.</summary>
        public void Use(double seconds)
        {
            if (Client.FireInWorldAction(EnumEntityAction.InWorldRightMouseDown, true)) { RunSeconds(seconds); return; }
            hold = new Hold();
            foreach (GameSide side in new GameSide[] { Client, Server })
            {
                var p = OwnOn(side);
                var u = new HandUse { Side = side, Player = p, Slot = p.Inventory.ActiveHotbarSlot, BlockSel = p.CurrentBlockSelection, EntitySel = p.CurrentEntitySelection };
                hold.Uses.Add(u);
                var e = p.Entity;
                if (e == null || !e.Alive) continue;
                if (u.BlockSel != null)
                {
                    var block = side.Blocks.GetBlock(u.BlockSel.Position);
                    if ((!e.Controls.ShiftKey || block.PlacedPriorityInteract) && block.OnBlockInteractStart(side.World, p, u.BlockSel)) { Flush(); continue; }
                }
                var c = u.Slot.Itemstack?.Collectible;
                if (c == null) continue;
                var handling = EnumHandHandling.NotHandled;
                c.OnHeldInteractStart(u.Slot, e, u.BlockSel, u.EntitySel, true, ref handling);
                u.Holding = handling is EnumHandHandling.PreventDefault or EnumHandHandling.PreventDefaultAction;
                if (u.Holding && side is ClientSide && u.Slot.Itemstack != null)
                {
                    u.Anim = u.Slot.Itemstack.Collectible.GetHeldTpUseAnimation(u.Slot, e);
                    e.AnimManager.StartAnimation(u.Anim);
                }
                Flush();
            }
            RunSeconds(seconds);
            foreach (var u in hold.Uses)
            {
                if (u.Anim != null) u.Player.Entity?.AnimManager.StopAnimation(u.Anim);
                if (!u.Holding) continue;
                u.Holding = false;
                u.Slot.Itemstack?.Collectible.OnHeldInteractStop(hold.Seconds, u.Slot, u.Player.Entity, u.BlockSel, u.EntitySel);
                Flush();
            }
            hold = null;
            Sync();
        }

        /// <summary>A plain right click: the dialogs and mouse listeners first, else a short use.</summary>
        public void RightClick()
        {
            bool handled = Client.MousePress(EnumMouseButton.Right);
            Flush();
            if (!handled) Use(0);
        }

        public void KeyPress(GlKeys key)
        {
            Client.KeyPress(key);
            Flush();
            Sync();
        }

        /// <summary>A melee hit of the own player on the aimed entity.</summary>
        public bool Hit()
        {
            if (Client.FireInWorldAction(EnumEntityAction.InWorldLeftMouseDown, true)) return false;
            var cp = OwnOn(Client);
            var sp = OwnOn(Server);
            var target = sp.CurrentEntitySelection?.Entity;
            foreach (var p in new[] { cp, sp })
            {
                var slot = p.Inventory.ActiveHotbarSlot;
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack?.Collectible.OnHeldAttackStart(slot, p.Entity, p.CurrentBlockSelection, p.CurrentEntitySelection, ref handling);
            }
            if (target == null) return false;
            var held = sp.Inventory.ActiveHotbarSlot.Itemstack?.Collectible;
            var type = held?.Tool switch
            {
                EnumTool.Knife or EnumTool.Sword or EnumTool.Axe => EnumDamageType.SlashingAttack,
                EnumTool.Spear => EnumDamageType.PiercingAttack,
                _ => EnumDamageType.BluntAttack,
            };
            var src = new DamageSource { Source = EnumDamageSource.Player, Type = type, SourceEntity = sp.Entity, CauseEntity = sp.Entity };
            bool hit = target.ReceiveDamage(src, held?.AttackPower ?? 0.5f);
            if (hit) Wounds.Bleed(target, sp.Inventory.ActiveHotbarSlot.Itemstack);
            Flush();
            Sync();
            return hit;
        }

        /// <summary>An arrow from the own player's hands (right, else left) hits the aimed entity.</summary>
        public bool Shoot()
        {
            var sp = OwnOn(Server);
            var target = sp.CurrentEntitySelection?.Entity;
            var slot = new[] { sp.Inventory.ActiveHotbarSlot, sp.Inventory.LeftHandSlot }.FirstOrDefault(s => s.Itemstack?.Collectible.Code.Path.StartsWith("arrow-") == true);
            if (target == null || slot == null) return false;
            // The arrow is built only to name the damage source. It is never added to the world
            // and does not fly, so unlike a shot in the game the damage lands at once and only
            // needs a selected target.
            var arrow = new EntityProjectile { ProjectileStack = slot.TakeOut(1), FiredBy = sp.Entity, World = Server.GameWorld, Api = Server, EntityId = NewEntityId(), Code = new AssetLocation("game:arrow") };
            slot.MarkDirty();
            var src = new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.PiercingAttack, SourceEntity = arrow, CauseEntity = sp.Entity };
            bool hit = target.ReceiveDamage(src, arrow.ProjectileStack.Collectible.AttackPower);
            Flush();
            Sync();
            return hit;
        }

        public void Dispose()
        {
            foreach (var d in Client?.OpenedGuis.ToList() ?? []) d.TryClose(); // leaving closes the dialogs
            Client?.EventApi.FireLeaveWorld();
            foreach (var side in new GameSide[] { Client, Server })
                if (side != null) Each(side, s => s.Dispose());
        }
    }

    /// <summary>A flying arrow or spear, with the stack it was made from.</summary>
    public class EntityProjectile : Entity, IProjectile
    {
        public ItemStack ProjectileStack { get; set; }
        public Entity FiredBy { get; set; }
    }
}
