// Stand-in game engine: the server side and the client side with what only they have.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{

    public class ServerSide : GameSide, ICoreServerAPI
    {
        public readonly ServerNetwork ServerNetwork;
        public ServerSide(StandInGame game) : base(game, EnumAppSide.Server) { ServerNetwork = new ServerNetwork(this); }
        public override INetworkAPI Network => ServerNetwork;
        IServerNetworkAPI ICoreServerAPI.Network => ServerNetwork;
        IServerEventAPI ICoreServerAPI.Event => EventApi;
        IServerWorldAccessor ICoreServerAPI.World => GameWorld;
        public override Channel ChannelNamed(string name) => ServerNetwork.Channels.TryGetValue(name, out var c) ? c : null;
    }

    /// <summary>The client: input, dialogs, ambient modifiers, and the record of what was heard and seen.</summary>
    public class ClientSide : GameSide, ICoreClientAPI, IInputAPI, IGuiAPI, IAmbientManager, ISettings, ISettingsClass<int>,
        ITesselatorAPI, ITesselatorManager, IBlockTextureAtlasAPI
    {
        public readonly ClientNetwork ClientNetwork;
        public GamePlayer OwnPlayer;
        /// <summary>Sounds, shakes and other sensations since the last time they were read.</summary>
        public readonly List<string> Records = new();
        public int Particles;
        public ClientSide(StandInGame game) : base(game, EnumAppSide.Client) { ClientNetwork = new ClientNetwork(this); }

        public override INetworkAPI Network => ClientNetwork;
        IClientNetworkAPI ICoreClientAPI.Network => ClientNetwork;
        IClientEventAPI ICoreClientAPI.Event => EventApi;
        IClientWorldAccessor ICoreClientAPI.World => GameWorld;
        public override Channel ChannelNamed(string name) => ClientNetwork.Channels.TryGetValue(name, out var c) ? c : null;
        public IInputAPI Input => this;
        public IGuiAPI Gui => this;
        public IAmbientManager Ambient => this;
        public ITesselatorAPI Tesselator => this;
        public ITesselatorManager TesselatorManager => this;
        public IBlockTextureAtlasAPI BlockTextureAtlas => this;
        public ISettings Settings => this;

        public void Record(string what) => Records.Add(what);

        /// <summary>A right click on a slot of an open block inventory with the held stack: done here, then sent to the server.</summary>
        public static void ClickSlot(ICoreClientAPI capi, ItemSlot slot)
        {
            var client = (ClientSide)capi;
            var inv = slot?.Inventory;
            int id = inv?.GetSlotId(slot) ?? -1;
            if (id < 0 || client.OwnPlayer == null) return;
            InventoryNetworkUtil.Activate(inv, id, EnumMouseButton.Right, client.OwnPlayer);
            if (inv.Pos != null) client.ClientNetwork.SendBlockEntityPacket(inv.Pos, id, new[] { (byte)EnumMouseButton.Right });
            client.Game.Flush();
            client.Game.Sync();
        }
        public void AddParticles(int n) => Particles += n;

        /// <summary>Brings the client's copy of a block entity up to the server's tree.</summary>
        public void SyncBlockEntity(BlockPos pos, BlockEntity serverBe)
        {
            if (serverBe == null || Blocks.GetBlockEntity(pos) is not { } be) return;
            var tree = new TreeAttribute();
            serverBe.ToTreeAttributes(tree);
            be.FromTreeAttributes(tree.Clone(), GameWorld);
        }

        // ---- input ----
        public event OnEntityAction InWorldAction;
        public readonly Dictionary<string, HotKey> HotKeysByCode = new();
        public Dictionary<string, HotKey> HotKeys => HotKeysByCode;
        public bool MouseGrabbed => !OpenedGuis.Any(d => d.PrefersUngrabbedMouse);
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
            => HotKeysByCode[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeysByCode.TryGetValue(hotkeyCode, out var hk)) hk.Handler = handler;
        }
        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => HotKeysByCode.TryGetValue(toggleKeyCombinationCode, out var hk) ? hk : null;
        /// <summary>An action press or release; true when a handler stopped it (PreventSubsequent).</summary>
        public bool FireInWorldAction(EnumEntityAction action, bool on)
        {
            var h = EnumHandling.PassThrough;
            InWorldAction?.Invoke(action, on, ref h);
            return h == EnumHandling.PreventSubsequent;
        }

        /// <summary>A key press: the mods' key event, then the open dialogs (newest first), then the hotkeys.</summary>
        public void KeyPress(GlKeys key)
        {
            var ev = new KeyEvent { KeyCode = (int)key };
            EventApi.FireKeyDown(ev);
            foreach (var d in OpenedGuis.AsEnumerable().Reverse().ToList())
                if (!ev.Handled) d.OnKeyDown(ev);
            if (ev.Handled) return;
            foreach (var hk in HotKeysByCode.Values.ToList())
                if (hk.CurrentMapping?.KeyCode == (int)key && !hk.CurrentMapping.Ctrl && !hk.CurrentMapping.Alt && !hk.CurrentMapping.Shift && hk.Handler?.Invoke(hk.CurrentMapping) == true) return;
        }

        /// <summary>A mouse button press: the open dialogs (newest first), then the mods' mouse event. True when handled.</summary>
        public bool MousePress(EnumMouseButton button)
        {
            var ev = new MouseEvent(button);
            foreach (var d in OpenedGuis.AsEnumerable().Reverse().ToList())
                if (!ev.Handled && d.PrefersUngrabbedMouse) d.OnMouseDown(ev);
            if (!ev.Handled) EventApi.FireMouseDown(ev);
            return ev.Handled;
        }

        // ---- dialogs ----
        public List<GuiDialog> LoadedGuis { get; } = new();
        public List<GuiDialog> OpenedGuis { get; } = new();

        /// <summary>One client frame: every open dialog renders.</summary>
        public void RenderFrame(float dt)
        {
            foreach (var d in OpenedGuis.ToList()) d.OnRenderGUI(dt);
        }

        // ---- ambient, settings, meshes: kept, not drawn ----
        public IDictionary<string, AmbientModifier> CurrentModifiers { get; } = new Dictionary<string, AmbientModifier>();
        public ISettingsClass<int> Int => this;
        public int Get(string key, int defaultValue = 0) => key == "particleLevel" ? 100 : defaultValue;
        public void TesselateItem(Item item, out MeshData modeldata) => modeldata = new MeshData();
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
            => modeldata = new MeshData();
        public MeshData GetDefaultBlockMesh(Block block) => new MeshData();
        public TextureAtlasPosition this[AssetLocation textureLocation] => new TextureAtlasPosition();
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition();
        public Size2i Size { get; } = new Size2i(1024, 1024);
        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0f)
        {
            textureSubId = 0;
            texPos = new TextureAtlasPosition();
            return true;
        }
    }

    /// <summary>A HUD element of the game: drawn every frame while open (what hiding the HUD acts on).</summary>
    public abstract class HudElement : GuiDialog
    {
        public long LastRenderedFrame = -1;
        protected HudElement(ICoreClientAPI capi) : base(capi) { }
        public override void OnRenderGUI(float deltaTime) => LastRenderedFrame = ((ClientSide)capi).Game.Frame;
    }

    /// <summary>The hotbar HUD.</summary>
    public class HudHotbar : HudElement
    {
        public HudHotbar(ICoreClientAPI capi) : base(capi) { }
        public override string DialogCode => "hudhotbar";
    }

    /// <summary>The health and hunger bars HUD.</summary>
    public class HudStatbar : HudElement
    {
        public HudStatbar(ICoreClientAPI capi) : base(capi) { }
        public override string DialogCode => "hudstatbar";
    }
}
