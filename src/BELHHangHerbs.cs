/*
 * Hangs up to four herb or mushroom bunches in a ceiling container, advances their drying on the
 * server and draws them beneath the beam on the client. Interaction hangs one bunch from the hand
 * or takes bunches back, and removes the block once the last one is taken. A server tick adds
 * elapsed calendar hours to a per-stack counter and swaps the stack for its dried form when the
 * counter reaches the required hours. A save and load carry the drying start time. On the client,
 * meshes are rebuilt only when a content signature of codes and stack sizes changes, so counter
 * updates do not cause a redraw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace AlvoLor
{
    /// <summary>BE свежего хранилища: 4 слота-крючка, подвешенная сухая трава на mesh + высыхание.</summary>
    public class BELHHangHerbs : BlockEntityContainer
    {
        public const int Slots = 4;
        private const string HoursKey = "lhdry";

        // Позиции до 4 связок под балкой (локально).
        private static readonly float[][] Spots = new float[][]
        {
            new[] { 0f, 0f },
            new[] { -.17f, -.17f,  .17f,  .17f },
            new[] { -.2f, -.2f,  .2f, -.12f,  -.05f, .22f },
            new[] { -.22f, -.22f,  .22f, .22f,  .22f, -.22f,  -.22f, .22f },
        };
        /// <summary>
        /// Shape cache shared by every instance; a failed lookup is stored as null and is not
        /// retried until ClearShapes empties it.
        /// </summary>
        private static readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>();
        private readonly InventoryGeneric inventory;
        private bool meshDirty = true;
        private readonly List<MeshData> meshes = new List<MeshData>();
        /// <summary>
        /// Calendar hour up to which drying has been counted; zero means it has not been set yet.
        /// </summary>
        private double lastHours;
        public const string LastKey = "lhdryLast";
        private string meshSig;

        public BELHHangHerbs()
        {
            inventory = new InventoryGeneric(Slots, null, null, (id, self) => new ItemSlotLHHang(self));
            inventory.BaseWeight = 1f;
            // Any slot change forces a mesh rebuild and a resync that includes contents.
            inventory.SlotModified += _ => { meshDirty = true; MarkDirty(true); };
        }

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "lhhangherbs";

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            double now = api.World.Calendar.TotalHours;
            // новый/пересозданный BE (не выгрузка с диска) — отсчёт с сейчас
            if (lastHours <= 0 || lastHours > now) lastHours = now;
            // Only the server counts drying, every 4000 ms; clients learn the results through
            // syncs.
            if (api.Side == EnumAppSide.Server)
                RegisterGameTickListener(LHCore.LHTicks.W("HangingHerbs:189 OnDryTick", OnDryTick), 4000, 0);
        }

        // ---- высыхание: часы между проверками
        private void OnDryTick(float _)
        {
            double now = Api.World.Calendar.TotalHours;
            // Catches up on the whole gap, so hours that passed between ticks or while the block
            // was unloaded still count.
            double dt = now - lastHours;
            lastHours = now;
            if (dt <= 0) return;
            bool dirty = false, content = false;
            for (int i = 0; i < Slots; i++)
            {
                ItemSlot slot = inventory[i];
                ItemStack st = slot?.Itemstack;
                CollectibleObject dried = LHHang.DriedOf(st, Api.World);
                if (dried == null) continue;
                float need = LHHang.DryHours(st, Api.World);
                // A stack with no counter reads zero and starts drying from scratch.
                float prev = st.Attributes.GetFloat(HoursKey);
                float have = prev + (float)dt;
                if (have >= need)
                {
                    // The stack is replaced by a new one of the same size, so the counter
                    // attribute does not carry over to the dried item.
                    slot.Itemstack = new ItemStack(dried, st.StackSize);
                    slot.MarkDirty();
                    dirty = content = true;
                }
                else
                {
                    st.Attributes.SetFloat(HoursKey, have);
                    // Resyncs only when a whole hour is crossed, e.g. 2.9 plus 0.2 gives 3.1 and
                    // int goes from 2 to 3; smaller steps stay on the server until then.
                    if ((int)have != (int)prev) dirty = true;
                }
            }
            // Passes true only when a stack changed into its dried form, so counter-only updates
            // do not resend contents.
            if (dirty) MarkDirty(content);
        }

        // ---- подвесить связку из рук
        public bool TryHang(IPlayer byPlayer, ItemSlot from)
        {
            if (from?.Itemstack == null || !LHHang.Hangable(from.Itemstack)) return false;
            int s = -1;
            for (int i = 0; i < Slots; i++) if (inventory[i].Empty) { s = i; break; }
            // Returns true when every slot is full so that the click still counts as handled, with
            // a notice shown to the player.
            if (s < 0) { LHCore.Ui.LHNotice.Send(byPlayer as IServerPlayer, "lhhang", "alvolor:hang-full"); return true; }
            // Only one item leaves the held stack for each hang.
            ItemStack one = from.TakeOut(1);
            if (one == null) return false;
            inventory[s].Itemstack = one;
            inventory[s].MarkDirty();
            from.MarkDirty();
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/plant"), Pos, 0, byPlayer, true, 32f, 1f);
            return true;
        }

        public bool OnInteract(IPlayer byPlayer)
        {
            if (byPlayer?.Entity == null) return false;
            ItemSlot act = byPlayer.InventoryManager?.ActiveHotbarSlot;
            bool sneak = byPlayer.Entity.Controls.ShiftKey;
            // Holding a hangable item without sneaking always means hanging; both sides return
            // true so that the client does not fall through to other interactions.
            if (act?.Itemstack != null && !sneak && LHHang.Hangable(act.Itemstack))
            {
                if (Api.Side == EnumAppSide.Server) TryHang(byPlayer, act);
                return true;
            }
            // Holding anything else without sneaking leaves the click to other handlers; taking
            // bunches happens with an empty hand or while sneaking.
            if (!sneak && act?.Itemstack != null) return false;
            if (Api.Side != EnumAppSide.Server) return true;
            // снять: с конца; shift — всё разом
            int took = 0;
            // Takes from the last slot downward, one bunch per click, or all of them while
            // sneaking.
            for (int i = Slots - 1; i >= 0; i--)
            {
                ItemStack st = inventory[i].Itemstack;
                if (st == null) continue;
                ItemStack give = Unhung(st);
                if (!byPlayer.InventoryManager.TryGiveItemstack(give, true))
                {
                    // Stops at the first bunch that will not fit; the notice only appears when
                    // nothing at all could be taken.
                    if (took == 0) LHCore.Ui.LHNotice.Send(byPlayer as IServerPlayer, "lhhang", "alvolor:hang-nospace");
                    break;
                }
                inventory[i].Itemstack = null;
                inventory[i].MarkDirty();
                took++;
                if (!sneak) break;
            }
            if (took > 0)
            {
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/plant"), Pos, 0, byPlayer, true, 32f, 1f);
                // Block id 0 replaces the container with air once the last bunch is gone.
                if (inventory.Empty) Api.World.BlockAccessor.SetBlock(0, Pos);
            }
            return true;
        }

        /// <summary>Из хранилища: оставить сорт, но не «сушится» — счётчик связки сбросить.</summary>
        public static ItemStack Unhung(ItemStack st)
        {
            if (st == null) return null;
            ItemStack s = st.Clone();
            // The bunch keeps its type but loses its drying progress; hanging it again starts from
            // zero.
            s.Attributes.RemoveAttribute(HoursKey);
            return s;
        }

        // ---- mesh под потолком: очистка кэша шейпов
        internal static void ClearShapes()
        {
            lock (shapes) shapes.Clear();
        }

        // ---- рисование (клиент): связки под балкой, mesh крепления уже отдал блок
        private static Shape GetShape(ICoreClientAPI capi, string name)
        {
            if (shapes.TryGetValue(name, out Shape s)) return s;
            s = Shape.TryGet(capi, new AssetLocation("alvolor", "shapes/block/" + name + ".json"));
            shapes[name] = s;
            return s;
        }

        /// <summary>Карта текстур связки: по шейпу подставляем текстуру её ингредиента.</summary>
        private static Dictionary<string, AssetLocation> TexMap(Shape shape, CollectibleObject c)
        {
            Dictionary<string, AssetLocation> map = new Dictionary<string, AssetLocation>();
            // The shape's own texture codes come first; for items, the ingredient's textures then
            // override any matching codes.
            if (shape?.Textures != null) foreach (KeyValuePair<string, AssetLocation> kv in shape.Textures) map[kv.Key] = kv.Value;
            Dictionary<string, CompositeTexture> ct = (c as Item)?.Textures;
            if (ct != null) foreach (KeyValuePair<string, CompositeTexture> kv in ct)
                    if (kv.Value?.Base != null) map[kv.Key] = kv.Value.Base;
            return map;
        }

        private MeshData MeshFor(ICoreClientAPI capi, ItemStack st)
        {
            CollectibleObject c = st.Collectible;
            Block b = c as Block;
            if (b != null)
            {
                // Blocks use their normal mesh, flipped upside down around the block centre by π
                // about X.
                MeshData m = capi.TesselatorManager.GetDefaultBlockMesh(b)?.Clone();
                Shape twine = GetShape(capi, "hang-twine");
                if (m == null) return null;
                m.Rotate(new Vec3f(.5f, .5f, .5f), (float)Math.PI, 0, 0);
                // Scaling around the top centre (.5,1,.5) keeps the mesh against the beam; it is
                // then lowered by .3, and the twine shape is added to it.
                m.Scale(new Vec3f(.5f, 1f, .5f), .62f, .62f, .62f);
                m.Translate(0, -.3f, 0);
                if (twine != null)
                {
                    capi.Tesselator.TesselateShape("lhhang", twine, out MeshData tw, new TexSource(capi, TexMap(twine, null)));
                    if (tw != null) m.AddMeshData(tw);
                }
                return m;
            }
            // трава: свой шейп «пучка»/«грибной связки» с текстурами ингредиента
            string kind = c.Attributes?["lhHang"].AsString("bunch") ?? "bunch";
            Shape sh = GetShape(capi, kind == "mushrooms" ? "hang-mushrooms" : "hang-bunch");
            if (sh == null) return null;
            MeshData mesh;
            capi.Tesselator.TesselateShape("lhhang", sh, out mesh, new TexSource(capi, TexMap(sh, c)));
            mesh?.Scale(new Vec3f(.5f, 1f, .5f), .8f, .8f, .8f);
            return mesh;
        }

        private void BuildMeshes(ICoreClientAPI capi)
        {
            meshes.Clear();
            List<ItemStack> bunches = new List<ItemStack>();
            // Empty slots are skipped, so the bunches are packed together and the layout follows
            // the count.
            for (int i = 0; i < Slots; i++) if (inventory[i]?.Itemstack != null) bunches.Add(inventory[i].Itemstack);
            if (bunches.Count == 0) return;
            float[] spot = Spots[bunches.Count - 1];
            // стабильно по позиции хранилища
            int seed = GameMath.MurmurHash3(Pos.X, Pos.Y, Pos.Z);
            for (int i = 0; i < bunches.Count; i++)
            {
                try
                {
                    MeshData m = MeshFor(capi, bunches[i]);
                    if (m == null) continue;
                    // Bunch i takes 5 bits of the seed starting at bit 5·i; for example bits of
                    // value 31 give 31/31·2π, a full turn.
                    float yaw = ((seed >> (i * 5)) & 31) / 31f * (float)(Math.PI * 2); // 0..2π
                    m.Rotate(new Vec3f(.5f, .5f, .5f), 0, yaw, 0);
                    m.Translate(spot[i * 2], 0, spot[i * 2 + 1]);
                    meshes.Add(m);
                }
                catch (Exception e) { Api.Logger.Warning("[alvolor] связка под потолком не нарисовалась: {0}", e.Message); }
            }
        }

        // ---- рендер: MeshData'ы сами тесселируются в ChunkTesselator (он дёргает OnTesselation)
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            // Server-side instances draw nothing.
            if (!(Api is ICoreClientAPI capi)) return true;
            if (meshDirty) { BuildMeshes(capi); meshDirty = false; }
            foreach (MeshData m in meshes) mesher.AddMeshData(m);
            return true;
        }

        // ---- сохранение: текущий момент отсчёта сушки
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (lastHours > 0) tree.SetDouble(LastKey, lastHours);
        }

        /// <summary>Тесты: пройти шаг сушки от подключённого момента.</summary>
        public void DryNow() => OnDryTick(0f);

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
        {
            base.FromTreeAttributes(tree, world);
            // загрузка с диска — продолжить сушку с момента выгрузки
            if (world != null && world.Side == EnumAppSide.Server && tree.HasAttribute(LastKey)) lastHours = tree.GetDouble(LastKey, 0);
            // перерисовка связок — только при изменении состава, не на каждый OnDryTick
            string sig = ContentSig();
            if (sig == meshSig) return;
            meshSig = sig;
            meshDirty = true;
            // On the client, the chunk is marked for re-tesselation so that OnTesselation rebuilds
            // the meshes.
            if (Api?.Side == EnumAppSide.Client) Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        /// <summary>
        /// The signature holds the code and size of each slot, with empty slots as "*0;", and
        /// leaves out drying counters.
        /// </summary>
        private string ContentSig()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Slots; i++)
            {
                ItemStack st = inventory?[i]?.Itemstack;
                sb.Append(st?.Collectible?.Code?.ToShortString()).Append('*').Append(st?.StackSize ?? 0).Append(';');
            }
            return sb.ToString();
        }

        // ---- подсказка (целится / тыкнул ПКМ из хотбара)
        public void Describe(StringBuilder dsc)
        {
            if (inventory.Empty) { dsc.AppendLine(Lang.Get("alvolor:hang-empty")); return; }
            for (int i = 0; i < Slots; i++)
            {
                ItemStack st = inventory[i].Itemstack;
                if (st == null) continue;
                string line = st.GetName();
                if (LHHang.DriedOf(st, Api.World) != null)
                {
                    // Hours left are rounded up and shown as at least 1: needing 24 with 22.3 done
                    // gives 1.7, shown as 2.
                    float left = LHHang.DryHours(st, Api.World) - st.Attributes.GetFloat(HoursKey);
                    line += " — " + Lang.Get("alvolor:hang-drying", Math.Max(1, (int)Math.Ceiling(left)));
                }
                else line += " — " + Lang.Get("alvolor:hang-dry");
                dsc.AppendLine(line);
            }
        }
        /// <summary>
        /// Left empty so that the container adds no text of its own to the block info.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }

        private sealed class TexSource : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly Dictionary<string, AssetLocation> map;
            public TexSource(ICoreClientAPI capi, Dictionary<string, AssetLocation> map) { this.capi = capi; this.map = map; }
            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
            public TextureAtlasPosition this[string code]
            {
                get
                {
                    // Codes not in the map, or mapped to null, fall back to the atlas's unknown
                    // texture.
                    if (!map.TryGetValue(code, out AssetLocation loc) || loc == null) return capi.BlockTextureAtlas.UnknownTexturePosition;
                    TextureAtlasPosition tp = capi.BlockTextureAtlas[loc];
                    if (tp == null)
                    {
                        // A texture not yet in the block atlas is loaded from textures/…png and
                        // inserted, so later lookups find it directly.
                        IAsset a = capi.Assets.TryGet(loc.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"));
                        if (a != null)
                        {
                            BitmapRef bmp = a.ToBitmap(capi);
                            capi.BlockTextureAtlas.GetOrInsertTexture(loc, out _, out tp, () => bmp);
                        }
                    }
                    return tp ?? capi.BlockTextureAtlas.UnknownTexturePosition;
                }
            }
        }
    }
}
