// Stand-in for the game's client API (Vintagestory.API.Client): the client API, input, dialogs, meshes, sounds.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        new IClientNetworkAPI Network { get; }
        IInputAPI Input { get; }
        IGuiAPI Gui { get; }
        IAmbientManager Ambient { get; }
        ITesselatorAPI Tesselator { get; }
        ITesselatorManager TesselatorManager { get; }
        IBlockTextureAtlasAPI BlockTextureAtlas { get; }
        ISettings Settings { get; }
    }

    public interface IClientEventAPI : IEventAPI
    {
        event Action LevelFinalize;
        event Action LeaveWorld;
        event KeyEventDelegate KeyDown;
        event MouseEventDelegate MouseDown;
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        void AddCameraShake(float strength);
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface IClientPlayer : IPlayer { }

    public interface IInputAPI
    {
        event OnEntityAction InWorldAction;
        bool MouseGrabbed { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        Dictionary<string, HotKey> HotKeys { get; }
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
    }

    public interface IGuiAPI
    {
        List<GuiDialog> LoadedGuis { get; }
        List<GuiDialog> OpenedGuis { get; }
    }

    /// <summary>A client dialog: opened into the GUI list, closed out of it, given keys and mouse clicks while open.</summary>
    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        bool opened;

        protected GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
            if (!capi.Gui.LoadedGuis.Contains(this)) capi.Gui.LoadedGuis.Add(this);
        }

        public abstract string DialogCode { get; }
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual double DrawOrder => 0.1;
        public event Action OnClosed;

        public virtual bool IsOpened() => opened;
        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            if (!capi.Gui.LoadedGuis.Contains(this)) capi.Gui.LoadedGuis.Add(this);
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }
        public virtual bool TryClose()
        {
            if (!opened) return true;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            OnClosed?.Invoke();
            return true;
        }
        public virtual void Dispose() { capi.Gui.LoadedGuis.Remove(this); }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnMouseDown(MouseEvent args) { }
        public virtual void OnKeyDown(KeyEvent args)
        {
            if (args.KeyCode == (int)GlKeys.Escape && opened) { TryClose(); args.Handled = true; }
        }
        public virtual void OnRenderGUI(float deltaTime) { }
    }

    public delegate void KeyEventDelegate(KeyEvent e);
    public delegate void MouseEventDelegate(MouseEvent e);
    public delegate void NetworkServerMessageHandler<T>(T packet);
    public delegate bool InteractionMatcherDelegate(WorldInteraction wi, BlockSelection blockSelection, EntitySelection entitySelection);
    public delegate ItemStack[] InteractionStacksDelegate(WorldInteraction wi, BlockSelection blockSelection, EntitySelection entitySelection);
    public delegate IBitmap CreateTextureDelegate();

    public class KeyEvent
    {
        public int KeyCode { get; set; }
        public bool Handled { get; set; }
    }

    public class MouseEvent
    {
        public MouseEvent(EnumMouseButton button) { Button = button; }
        public EnumMouseButton Button { get; }
        public bool Handled { get; set; }
    }

    public class HotKey
    {
        public string Code, Name;
        public KeyCombination CurrentMapping;
        public ActionConsumable<KeyCombination> Handler;
    }

    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
        public override string ToString() => (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (GlKeys)KeyCode;
    }

    public interface INetworkChannel
    {
        INetworkChannel RegisterMessageType<T>();
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        IClientNetworkChannel GetChannel(string channelName);
        void SendPacketClient(object packetClient);
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public ItemStack[] Itemstacks;
        public InteractionMatcherDelegate ShouldApply;
        public InteractionStacksDelegate GetMatchingStacks;
    }

    /// <summary>Mesh data; the stand-in draws nothing, so transforms only keep the arrays.</summary>
    public class MeshData
    {
        public float[] xyz = Array.Empty<float>();
        public float[] Uv = Array.Empty<float>();
        public byte[] Rgba = Array.Empty<byte>();
        public int[] Indices = Array.Empty<int>();
        public int VerticesCount;
        public int IndicesCount;
        public MeshData Clone() => new()
        {
            xyz = (float[])xyz.Clone(), Uv = (float[])Uv.Clone(), Rgba = (byte[])Rgba.Clone(), Indices = (int[])Indices.Clone(),
            VerticesCount = VerticesCount, IndicesCount = IndicesCount,
        };
        public MeshData Translate(float x, float y, float z) => this;
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => this;
        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ) => this;
        public MeshData ModelTransform(ModelTransform transform) => this;
        /// <summary>
        /// Only the vertex and index counts grow here, and the source's arrays are not appended.
        /// The game's MeshData copies the source's vertices, UVs, colours and offset indices into
        /// this mesh.
        /// </summary>
        public void AddMeshData(MeshData sourceMesh)
        {
            if (sourceMesh == null) return;
            VerticesCount += sourceMesh.VerticesCount;
            IndicesCount += sourceMesh.IndicesCount;
        }
    }

    public interface ITerrainMeshPool { void AddMeshData(MeshData data, int lodLevel = 1); }

    public interface ITesselatorAPI
    {
        void TesselateItem(Item item, out MeshData modeldata);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);
    }

    public interface ITesselatorManager { MeshData GetDefaultBlockMesh(Block block); }

    public interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
        Size2i AtlasSize { get; }
    }

    public class TextureAtlasPosition
    {
        public float x1, y1, x2, y2;
    }

    public interface ITextureAtlasAPI
    {
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        Size2i Size { get; }
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0f);
    }

    public interface IBlockTextureAtlasAPI : ITextureAtlasAPI { }

    public class CompositeTexture
    {
        public AssetLocation Base;
    }

    public class LinkTextComponent
    {
        readonly ICoreClientAPI api;
        public string Href;
        public LinkTextComponent(ICoreClientAPI api, string displayText, CairoFont font, Action<LinkTextComponent> onLinkClicked) { this.api = api; }
        /// <summary>Links that are not the mod's own: the stand-in game only records them.</summary>
        public void HandleLink() => api.Logger.Notification("Link opened: {0}", Href);
    }

    public class CairoFont
    {
        /// <summary>
        /// This stub gives a font object with no settings. The game's helper returns a font already
        /// set up as small white text.
        /// </summary>
        public static CairoFont WhiteSmallText() => new();
    }

    public interface ILoadedSound : IDisposable
    {
        float SoundLengthSeconds { get; }
        float PlaybackPosition { get; set; }
        bool IsPlaying { get; }
        void Start();
        void Stop();
        void SetVolume(float val);
        void SetPitch(float val);
    }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public Vec3f Position;
        public bool DisposeOnFinish = true;
        public float Volume { get; set; } = 1;
        public float Range = 32;
    }

    public interface ISettings { ISettingsClass<int> Int { get; } }
    public interface ISettingsClass<T> { T Get(string key, T defaultValue = default); }

    /// <summary>
    /// This stub declares only letters, arrows and a few control keys, with numbers of its own. The
    /// game's GlKeys covers the whole keyboard.
    /// </summary>
    public enum GlKeys { Unknown = 0, Escape = 1, Enter = 2, BackSpace = 3, Tab = 4, Space = 5, Up = 10, Down = 11, Left = 12, Right = 13,
        A = 20, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }
    public enum HotkeyType { GUIOrOtherControls, HelpAndOverlays, DevTool, CharacterControls, MovementControls, InventoryHotkeys, CreativeOrSpectatorTool, CreativeTool, MouseModifiers, MouseControls }
}
