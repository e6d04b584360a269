/*
 * Runs a cooking cauldron as a block entity with nine inventory slots: liquid in slot 0, herbs in
 * slots 1 to 7, and fuel in slot 8. A server tick every 500 ms burns fuel one item at a time and
 * moves the fire and pot temperatures. It then advances a randomised boil cycle and calls Brew.
 * Brew times each herb step against the recipes that VervaBrew.Candidates still allows, raises
 * foam that Stir must clear, and ends in Finish or Spoil. A client tick every 100 ms counts down
 * warnings, rebuilds the liquid mesh when the boil stage changes, and drives effects. All brew
 * state reaches the client through ToTreeAttributes and FromTreeAttributes.
 */
using System.Collections.Generic;
using System.Linq;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace AlvoLor
{
    // котёл: топливо греет жидкость, травы по шагам рецепта варятся в отвар
    public class BECauldron : BlockEntityLiquidContainer
    {
        /// <summary>
        /// After Finish this slot holds the brew item instead of the liquid; Initialize overwrites
        /// its capacity with the block's own value.
        /// </summary>
        public const int LiquidSlot = 0;  // жидкость и результат
        /// <summary>
        /// Herb slots run from HerbFirst up to HerbFirst + HerbCount - 1, that is 1 to 7, ending
        /// just below FuelSlot. FirstHerbSlot scans them in that order, so the lowest non-empty
        /// slot is always the current step.
        /// </summary>
        public const int HerbFirst = 1;   // первый; трав не больше семи, по шагу рецепта кладут не все разом
        public const int HerbCount = 7;
        public const int FuelSlot = 8;
        /// <summary>
        /// Equal to HerbFirst, so TryDropFromHand always fills slot 1. It is also the only herb
        /// slot the constructor builds with its flag set to false.
        /// </summary>
        public const int DropSlot = HerbFirst; // сюда кладут траву из руки

        public override string InventoryClassName { get { return "alvolorcauldron"; } }

        /// <summary>
        /// When foam rises, FoamLeft starts at this value; if it reaches zero before Stir, it
        /// counts as one miss.
        /// </summary>
        public const float FoamWindow = 8.0f; // сек.: поднялась пена - снять или она опадёт
        /// <summary>
        /// Quality is 1 minus this value per miss: 2 misses give 0.7. The BoilDown floor is reached
        /// at 6 misses.
        /// </summary>
        public const float MissPenalty = 0.15f; // за каждый промах
        /// <summary>
        /// Serves both as the lowest possible Quality and as the liquid-to-brew yield factor in
        /// Finish.
        /// </summary>
        public const float BoilDown = 0.10f;    // выпаривание
        /// <summary>
        /// Only a successful Stir resets Streak, so the third foam missed in a row spoils the brew
        /// as "burnt".
        /// </summary>
        public const int MaxStreak = 3;         // подряд пропуск - выгорело

        /// <summary>
        /// Foam misses plus steps judged late; each one lowers Quality.
        /// </summary>
        public int Misses { get { return FoamMisses + DropBurns; } }

        public bool Burning;
        /// <summary>
        /// Seconds left on the fuel item currently burning; BurnMax is that item's full duration.
        /// </summary>
        public float BurnLeft;
        public float BurnMax;
        /// <summary>
        /// Burn temperature of the current fuel. FireTemp moves toward it while lit and toward 20
        /// once the fire is out.
        /// </summary>
        public int MaxTemp;
        public float FireTemp = 20;
        public float PotTemp = 20;

        /// <summary>
        /// Defaults to 8 and is replaced in Initialize by the block attribute "capacityLitres".
        /// </summary>
        public float CapacityLitres { get; private set; } = 8f;

        /// <summary>
        /// Completed steps in order, each as herb code and the herb count at completion. Candidates
        /// filters recipes by this list, and it is saved as "code*qty" entries joined by ';'.
        /// </summary>
        public List<(AssetLocation, int)> Seq = new List<(AssetLocation, int)>();
        /// <summary>
        /// -1 means no herb step is in progress. Brewing stays true between steps for as long as
        /// Seq is non-empty.
        /// </summary>
        public int CurSlot = -1;
        public AssetLocation CurCode;
        /// <summary>
        /// Seconds of active simmering gathered for the current step; the step can complete once
        /// this reaches Need.
        /// </summary>
        public float Progress;
        public float Need;
        /// <summary>
        /// Dose wanted by the chosen recipe for this step; 0 when no recipe's dose is at least the
        /// placed count.
        /// </summary>
        public int StepWant;
        /// <summary>
        /// After a top-up, Progress is capped at Need minus this value, so at least 6 more seconds
        /// must pass.
        /// </summary>
        public const float AddGrace = 6f; // сек.: досиживать после досыпки
        /// <summary>
        /// Herb count seen on the previous tick; a larger count now means the player added more.
        /// </summary>
        private int stepHave;
        public bool Active;
        /// <summary>
        /// Temperature window for the current step: below StepMin nothing advances, and above
        /// StepMax the brew spoils.
        /// </summary>
        public float StepMin, StepMax;
        public int FoamMisses;
        public int DropBurns;
        public int Streak;
        /// <summary>
        /// Warning key shown through WarnKey; DropWarnLeft holds its remaining seconds.
        /// </summary>
        public string DropWarn;
        public float DropWarnLeft;
        /// <summary>
        /// World time in ms of the last missed foam. A Stir within 20000 ms of it reports
        /// "stir-late".
        /// </summary>
        private double foamMissedAt;
        /// <summary>
        /// Seconds until the next foam; -1 after a reset. Each new step sets it to 10 to 18 s.
        /// </summary>
        public float FoamIn = -1f;
        /// <summary>
        /// Greater than zero while foam is up and waiting to be skimmed.
        /// </summary>
        public float FoamLeft;

        // фаза кипения: ровная между EvenFrom и EvenTo
        public const float EvenFrom = 0.38f;
        /// <summary>
        /// Boil from 0 up to EvenFrom is phase 0 (early), up to EvenTo is phase 1 (even), and above
        /// that is phase 2 (late). LagMul stretches a step's Need when the herb went in early.
        /// </summary>
        public const float EvenTo = 0.62f;
        public const float LagMul = 1.6f;

        /// <summary>
        /// Fraction of the current boil cycle, in the range 0 to 1.
        /// </summary>
        public float Boil;
        /// <summary>
        /// Together with stepJudged and stepLag these are set by Judge; the two flags are per step
        /// and are cleared when a new step starts.
        /// </summary>
        public int Tuned, Lagged; // шагов в ровной и в ранней фазе
        private bool stepJudged, stepLag;

        // идёт варка
        public bool Brewing { get { return Seq.Count > 0 || CurSlot >= 0; } }
        /// <summary>
        /// Example: Boil 0.5 gives phase 1, and Boil 0.7 gives phase 2.
        /// </summary>
        public int BoilPhase { get { return Boil < EvenFrom ? 0 : (Boil < EvenTo ? 1 : 2); } }

        /// <summary>
        /// Result is a language key. After Finish, ResultArg holds "verva|quality percent|foam
        /// misses|late drops".
        /// </summary>
        public string Result, ResultArg;

        GuiDialogCauldron dialog;
        CauldronFx fx; bool fxFailed;
        MeshData liquidMesh;
        bool liquidMeshDirty = true;
        /// <summary>
        /// Stage the liquid mesh was last built for; -1 means none yet.
        /// </summary>
        int meshStage = -1;
        /// <summary>
        /// syncTick counts server ticks for throttling, and the two flags hold the previous tick's
        /// values for edge detection.
        /// </summary>
        int syncTick; bool wasActive, wasBurning;
        /// <summary>
        /// The cached liqPerLitre and liqBrew are valid only while both the collectible and the
        /// recipe list reference are unchanged.
        /// </summary>
        CollectibleObject liqColl; List<VervaBrewRecipe> liqRecipes; bool liqBrew;
        string localWarn; float localWarnLeft;
        /// <summary>
        /// Ensures CheckPlacedHerb evaluates each new current herb only once.
        /// </summary>
        AssetLocation lastCheckedCur;
        /// <summary>
        /// waitSeq starts at -1, which never equals Seq.Count, so the first WaitText call always
        /// builds the text.
        /// </summary>
        string waitCached; int waitCur = -1; AssetLocation waitLiq; double waitLitres = -1; string waitLang;
        long waitAt = long.MinValue; int waitSeq = -1;

        public BECauldron()
        {
            // The slot factory picks the slot class by index. Herb slots receive id != DropSlot,
            // so slot 1 differs from slots 2 to 7.
            inventory = new InventoryGeneric(9, null, null, (id, self) =>
            {
                if (id == FuelSlot) return new ItemSlotCauldronFuel(self);
                if (id == LiquidSlot) return new ItemSlotCauldronLiquid(self, 8f);
                return new ItemSlotCauldronHerb(self, id != DropSlot);
            });
            inventory.BaseWeight = 1f;
            // Every slot change reaches OnSlotModified, which syncs the change and refreshes the
            // dialog.
            inventory.SlotModified += OnSlotModified;
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // Falls back to 8 litres when the block has no attributes or no "capacityLitres"
            // value.
            CapacityLitres = Block?.Attributes?["capacityLitres"].AsFloat(8f) ?? 8f;
            if (inventory[LiquidSlot] is ItemSlotLiquidOnly ls) ls.CapacityLitres = CapacityLitres;
            if (api.Side == EnumAppSide.Server)
            {
                // The server registers only the simulation tick and returns, so the effects object
                // and the client tick exist only on the client.
                RegisterGameTickListener(LHTicks.W("BECauldron:97 OnServerTick", OnServerTick), 500); // пол секунды хватает
                return;
            }
            fx = new CauldronFx(this, (ICoreClientAPI)api);
            RegisterGameTickListener(LHTicks.W("BECauldron:101 OnClientTick", OnClientTick), 100);
        }

        void OnSlotModified(int slot)
        {
            // Only liquid changes invalidate the mesh and pass true to MarkDirty to redraw the
            // block; herb and fuel changes sync without a redraw.
            if (slot == LiquidSlot) liquidMeshDirty = true; // трава на мешинг не влияет
            dialog?.UpdateContents();
            MarkDirty(slot == LiquidSlot);
        }

        /// <summary>
        /// No slot is ever offered to automatic insertion; items enter only through the interaction
        /// methods.
        /// </summary>
        protected override ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot) => null; // через OnInteract

        public bool HasFuel { get { return !inventory[FuelSlot].Empty; } }
        /// <summary>
        /// A lit or fuel-less cauldron refuses and blocks the default handling; after more than 2.5
        /// s of igniting it returns IgniteNow.
        /// </summary>
        public EnumIgniteState IgnitableState(float seconds)
        {
            if (Burning || !HasFuel) return EnumIgniteState.NotIgnitablePreventDefault;
            return seconds > 2.5f ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        }

        public void Ignite()
        {
            // Runs only on the server and only while unlit. It lights only if TakeFuel accepts the
            // fuel item.
            if (Api?.Side != EnumAppSide.Server || Burning) return;
            if (TakeFuel())
            {
                Burning = true;
                SetLit(true);
                MarkDirty();
            }
        }

        bool TakeFuel()
        {
            // Fuel without combustible properties, or with a burn temperature of 0 or less, is
            // refused and left in the slot. Otherwise exactly one item is consumed and its
            // duration and temperature become the current burn.
            ItemSlot fs = inventory[FuelSlot];
            ItemStack s = fs.Itemstack;
            CombustibleProperties cp = s?.Collectible.GetCombustibleProperties(Api.World, s, Pos);
            if (cp == null || cp.BurnTemperature <= 0) return false;
            BurnMax = BurnLeft = cp.BurnDuration; // сек.
            MaxTemp = cp.BurnTemperature;
            fs.TakeOut(1);
            fs.MarkDirty();
            return true;
        }

        /// <summary>
        /// The step grows with the gap: dt * (1 + gap/28). Example: from 20 toward 1000 with dt 0.5
        /// gives a step of 0.5 * 36 = 18, so 20 becomes 38. The value snaps to the target once the
        /// gap is under 1 degree or under the step.
        /// </summary>
        static float Approach(float from, float to, float dt)
        {
            float diff = System.Math.Abs(from - to);
            dt += dt * (diff / 28f);
            return diff < dt || diff < 1f ? to : from + (from > to ? -dt : dt);
        }

        // горящий и холодный котёл - варианты state одного блока
        void SetLit(bool lit)
        {
            // Does nothing when the block has no "state" variant, already has the wanted one, or
            // that variant block does not exist. Block is reassigned so later checks see the new
            // variant.
            string want = lit ? "lit" : "cold";
            if (Block?.Variant?["state"] == null || Block.Variant["state"] == want) return;
            Block nb = Api.World.GetBlock(Block.CodeWithVariant("state", want));
            if (nb == null) return;
            Api.World.BlockAccessor.ExchangeBlock(nb.Id, Pos);
            Block = nb;
        }

        void OnServerTick(float dt)
        {
            try
            {
                // Fuel is handled first, so the temperatures below already chase this tick's
                // MaxTemp. UpdateBoil runs before Brew so Judge sees the current phase.
                if (Burning)
                {
                    BurnLeft -= dt;
                    if (BurnLeft <= 0)
                    {
                        // When an item burns out, the next one is taken at once. If none is left,
                        // the fire goes out and the temperatures relax toward 20.
                        if (!TakeFuel())
                        {
                            Burning = false;
                            BurnLeft = BurnMax = 0;
                            SetLit(false);
                            Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/extinguish"), Pos, -0.5, null, false, 16, 0.4f);
                        }
                    }
                }
                EjectLegacy();

                FireTemp = Approach(FireTemp, Burning ? MaxTemp : 20, dt);
                // The pot follows the fire at 0.6 of the rate, so it lags behind both when heating
                // and when cooling.
                PotTemp = Approach(PotTemp, FireTemp, dt * 0.6f); // стенки медленнее воздуха

                UpdateBoil(dt);
                Brew(dt);
                if (DropWarnLeft > 0)
                {
                    DropWarnLeft -= dt;
                    if (DropWarnLeft <= 0) { DropWarnLeft = 0; DropWarn = null; }
                }
                SyncThrottled();
            }
            catch (System.Exception e)
            {
                // An exception is logged with the position and ends only this tick; the next tick
                // runs again from the saved fields.
                Api.Logger.Error("[alvolor] котёл {0}: {1}", Pos, e);
            }
        }

        // синхронизация без мусора и по делу
        void SyncThrottled()
        {
            // The block syncs every tick while brewing, every second tick while burning, every
            // fourth tick while only warm, and on any change of active or burning. A cold, idle
            // cauldron sends nothing.
            bool active = Burning || Brewing || PotTemp > 21f || FireTemp > 21f;
            bool edge = active != wasActive || Burning != wasBurning;
            wasActive = active; wasBurning = Burning;
            syncTick++;
            if (edge || Brewing || (Burning && syncTick % 2 == 0) || (active && syncTick % 4 == 0)) MarkDirty(false);
        }

        void EjectLegacy()
        {
            // Each tick, any stack in slots 2 to 7 is removed and dropped as an item entity above
            // the block, so between ticks only slot 1 of the herb range can hold herbs.
            for (int i = 2; i < 8; i++)
            {
                ItemStack s = inventory[i].Itemstack;
                if (s == null) continue;
                inventory[i].Itemstack = null;
                inventory[i].MarkDirty();
                Api.World.SpawnItemEntity(s, Pos.ToVec3d().Add(0.5, 1.1, 0.5));
            }
        }

        /// <summary>
        /// Seconds per boil cycle. It starts at 20, is drawn again from 16 to 24 at each wrap, and
        /// is saved with the block.
        /// </summary>
        float boilPeriod = 20f;

        void UpdateBoil(float dt)
        {
            // Without a brew liquid, or below 96 degrees, the cycle resets to the start of phase
            // 0.
            if (PotTemp < 96f || !IsBrewLiquid(inventory[LiquidSlot].Itemstack)) { Boil = 0; return; }
            // Example: with a period of 20 and dt 0.5, Boil gains 0.025 per tick, so a cycle takes
            // 40 ticks. The wrap subtracts 1, so any overshoot carries over into the next cycle.
            Boil += dt / boilPeriod; // колпачки всплывают по очереди, не точной секундной отметкой в строку
            if (Boil >= 1f)
            {
                Boil -= 1f;
                boilPeriod = 16f + (float)Api.World.Rand.NextDouble() * 8f;
            }
        }

        void Judge()
        {
            // Even phase counts a good step. Early phase sets stepLag, which multiplies Need by
            // LagMul from the next Brew tick. Late phase counts a late drop, costing MissPenalty
            // of quality.
            if (BoilPhase == 1) { Tuned++; return; }
            if (BoilPhase == 0) { Lagged++; stepLag = true; Warn("early"); return; }
            DropBurns++;
            Warn("late");
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/sizzle"), Pos, 0, null, false, 16, 0.6f);
        }

        static bool IsWater(ItemStack s)
        {
            AssetLocation c = s?.Collectible?.Code;
            return c != null && c.Domain == "game" && c.Path == "waterportion";
        }

        bool IsBrewLiquid(ItemStack s)
        {
            // Goes through LiquidInfo, so repeated calls with the same collectible are answered
            // from the cache.
            if (s?.Collectible?.Code == null) return false;
            LiquidInfo(s.Collectible);
            return liqBrew;
        }

        static bool IsBrewLiquidRaw(AssetLocation c)
        {
            // Plain water, or any liquid named by some recipe, counts as a brew liquid.
            if (c.Domain == "game" && c.Path == "waterportion") return true;
            foreach (VervaBrewRecipe r in VervaBrew.Recipes)
                if (r.Liquid.Equals(c)) return true;
            return false;
        }

        // Brew() и IsBrewLiquid за тик зовут по три-пять раз каждый.
        // ItemsPerLitre и признак жидкости для варки кэшируются по коллекции
        // и меняются только вместе со списком рецептов.
        // CollectibleObject, не ItemStack: стек пересоздаётся каждый тик
        void LiquidInfo(CollectibleObject c)
        {
            // Reference equality on both keys; a new recipe list object forces a reload even if
            // its content is the same. Without containable properties, ItemsPerLitre falls back to
            // 1.
            if (c == liqColl && liqRecipes == VervaBrew.Recipes) return;
            liqPerLitre = BlockLiquidContainerBase.GetContainableProps(new ItemStack(c, 1))?.ItemsPerLitre ?? 1f;
            liqBrew = c.Code != null && IsBrewLiquidRaw(c.Code);
            liqColl = c;
            liqRecipes = VervaBrew.Recipes;
        }

        /// <summary>
        /// Null when the liquid slot is empty.
        /// </summary>
        AssetLocation LiquidCode { get { return inventory[LiquidSlot].Itemstack?.Collectible?.Code; } }

        float liqPerLitre = 1f;
        public float Litres
        {
            get
            {
                // Stack size divided by ItemsPerLitre: 450 items at 100 per litre give 4.5. A
                // stack without a collectible is counted one item per litre.
                ItemStack s = inventory[LiquidSlot].Itemstack;
                if (s == null) return 0;
                if (s.Collectible == null) return s.StackSize;
                LiquidInfo(s.Collectible);
                return s.StackSize / liqPerLitre;
            }
        }

        int FirstHerbSlot()
        {
            // Returns the lowest non-empty herb slot, or -1 when all are empty.
            for (int i = HerbFirst; i < HerbFirst + HerbCount; i++)
                if (!inventory[i].Empty) return i;
            return -1;
        }

        // 15-25 сек. до следующей пены
        float NextFoam()
        {
            // The interval after a skim or a miss; the first foam of a step uses 10 to 18 s
            // instead.
            return 15f + (float)Api.World.Rand.NextDouble() * 10f;
        }

        static float DefaultSeconds(AssetLocation code)
        {
            // For a code shaped like alvolor:herb-abc-ground, the middle part "abc" is looked up
            // in HerbSeconds. Any other code, or a missing entry, uses 8 seconds per herb.
            if (code.Domain == "alvolor" && code.Path.StartsWith("herb-") && code.Path.EndsWith("-ground"))
            {
                string verva = code.Path.Substring(5, code.Path.Length - 5 - 7);
                if (VervaBrew.HerbSeconds.TryGetValue(verva, out float s)) return s;
            }
            return 8f;
        }

        void Brew(float dt)
        {
            // This stack is captured once per tick and passed to Finish as the liquid amount
            // before conversion.
            ItemStack water = inventory[LiquidSlot].Itemstack;
            bool haveBrewLiquid = IsBrewLiquid(water);
            if (!haveBrewLiquid)
            {
                // Losing the brew liquid mid-brew resets every step and score field and also
                // clears the last Result.
                if (Brewing) ResetBrew();
                Active = false;
                return;
            }
            float litres = Litres;

            int slot = FirstHerbSlot();
            if (slot < 0)
            {
                // No herb is waiting, so the cauldron is between steps; the current-step fields
                // are cleared, but Seq and the score counters stay.
                CurSlot = -1;
                CurCode = null;
                Progress = 0;
                Need = 0;
                Active = false;
                FoamLeft = 0;
                StepWant = 0;
                if (Seq.Count == 0) return; // ни трав в котле, ни выложенного - котёл просто горячий
                // предел жара - самый высокий у оставшихся рецептов
                VervaBrewRecipe best0 = null;
                // Between steps, the heat limit is the highest TempMax among the remaining
                // recipes. It covers each recipe's last completed step and, where the recipe
                // continues, its next step, so heat must stay in range even with no herb inside.
                float steepest = 0f;
                foreach (VervaBrewRecipe r in VervaBrew.Candidates(Seq, litres, null, LiquidCode))
                {
                    if (best0 == null) best0 = r;
                    steepest = System.Math.Max(steepest, r.Steps[Seq.Count - 1].TempMax);
                    if (r.Steps.Count > Seq.Count) steepest = System.Math.Max(steepest, r.Steps[Seq.Count].TempMax);
                }
                // список пуст - воды другой стала или доложили не ту
                if (best0 == null) { Spoil("wrong"); return; }
                // The lower bound comes from the first candidate only and is only displayed; an
                // idle pot here is never spoiled for being too cold.
                StepMin = best0.Steps[Seq.Count - 1].TempMin;
                StepMax = steepest;
                if (PotTemp > StepMax) { Spoil("overheat"); return; }
                return;
            }

            ItemStack herb = inventory[slot].Itemstack;
            // A step restarts when the first filled slot or its herb code changes. Progress and
            // judging are reset, and the first foam is set 10 to 18 s ahead.
            if (slot != CurSlot || !herb.Collectible.Code.Equals(CurCode))
            {
                CurSlot = slot;
                CurCode = herb.Collectible.Code.Clone();
                Progress = 0;
                stepJudged = false; stepLag = false;
                stepHave = 0;
                FoamIn = 10f + (float)Api.World.Rand.NextDouble() * 8f;
            }

            int haveQty = herb.StackSize;
            // дозу шага берём по самому близкому рецепту, что не меньше выложенного
            VervaBrewRecipe best = null;
            // The dose is the smallest recipe dose that is at least the placed count. Example:
            // doses 2, 4 and 6 with 3 herbs placed choose 4. With 7 placed, none fits, StepWant
            // stays 0 and the first candidate supplies the timings.
            StepWant = 0;
            int wantBest = 0;
            foreach (VervaBrewRecipe r in VervaBrew.Candidates(Seq, litres, CurCode, LiquidCode))
            {
                // A step's quantity is scaled by the recipe's batch count for this many litres,
                // never by less than one.
                int n = r.Steps[Seq.Count].Qty * System.Math.Max(1, r.Batches(litres));
                if (best == null) best = r;
                if (n >= haveQty && (wantBest == 0 || n < wantBest)) { wantBest = n; best = r; }
            }
            StepWant = wantBest;
            // Candidate recipes bound the heat, but the lower bound never drops below 100. With no
            // candidate, the window is 100 to 1500 and the time comes from DefaultSeconds.
            int batches = System.Math.Max(1, best?.Batches(litres) ?? 1); // доза кратна числу партий
            VervaBrewStep bstep = best != null ? best.Steps[Seq.Count] : null;
            StepMin = System.Math.Max(100f, bstep?.TempMin ?? 100f);
            StepMax = bstep?.TempMax ?? 1500f;
            // Time is seconds per herb times the herb count divided by batches, rounded up.
            // Example: 8 s, 5 herbs, 2 batches give ceil(2.5) = 3, so 24 s; a lagged step takes 24
            // * 1.6 = 38.4 s.
            Need = (bstep?.Seconds ?? DefaultSeconds(CurCode)) * System.Math.Max(1, (haveQty + batches - 1) / batches)
                   * (stepLag ? LagMul : 1f);
            // выложил мало - подождал, дослал: набранное не обнуляем, только хвост досиживать заново
            if (stepHave > 0 && haveQty > stepHave) Progress = System.Math.Min(Progress, System.Math.Max(0f, Need - AddGrace));
            stepHave = haveQty;

            if (PotTemp > StepMax) { Spoil("overheat"); return; }
            // Overheat is checked before activity, so it spoils even a step that has not started.
            // Below StepMin, progress, foam and judging all wait. Judging happens once, on the
            // step's first active tick, and never on the first step.
            Active = PotTemp >= StepMin;
            if (!Active) return;

            // фазу кипения оцениваем один раз на шаг, первый шаг не оценивается
            if (!stepJudged) { stepJudged = true; if (Seq.Count > 0) Judge(); }

            Progress += dt;

            // Progress keeps running while foam is up. An expired window counts a miss, extends
            // the streak and schedules the next foam 15 to 25 s later.
            if (FoamLeft > 0)
            {
                FoamLeft -= dt;
                if (FoamLeft <= 0)
                {
                    FoamLeft = 0;
                    FoamMisses++;
                    Streak++;
                    FoamIn = NextFoam();
                    foamMissedAt = Api.World.ElapsedMilliseconds;
                    Api.World.PlaySoundAt(new AssetLocation("game:sounds/sizzle"), Pos, 0, null, false, 16, 0.5f);
                    if (Streak >= MaxStreak) { Spoil("burnt"); return; }
                }
            }
            else
            {
                FoamIn -= dt;
                if (FoamIn <= 0)
                {
                    FoamLeft = FoamWindow;
                    Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/cooking"), Pos, 0, null, false, 16, 0.8f);
                }
            }

            // When the time is reached but fewer herbs than StepWant are placed, Progress is held
            // at Need until more are added.
            if (Progress < Need) return;
            // выложил меньше дозы - выдержка набрана, но шаг не завершаем, пока не досыплют
            if (haveQty < wantBest) { Progress = Need; return; }

            // The step is recorded with its final herb count, the herb is removed, and the
            // current-step fields are cleared for the next herb.
            Seq.Add((CurCode, herb.StackSize));
            inventory[slot].Itemstack = null;
            inventory[slot].MarkDirty();
            CurSlot = -1; CurCode = null; Progress = 0; Need = 0;

            var left = VervaBrew.Candidates(Seq, litres, null, LiquidCode).ToList();
            // If no recipe matches the extended sequence, the brew spoils as "wrong".
            if (left.Count == 0) { Spoil("wrong"); return; }
            // The first remaining recipe whose step count equals the completed steps ends the
            // brew; otherwise the brew waits for the next herb.
            var done = left.FirstOrDefault(r => r.Steps.Count == Seq.Count);
            if (done != null) Finish(done, water);
        }

        public float Quality { get { return System.Math.Max(BoilDown, 1f - MissPenalty * Misses); } }

        void Finish(VervaBrewRecipe r, ItemStack water)
        {
            // The product is alvolor:brewraw- followed by the recipe's verva; if that item is
            // missing, the brew spoils instead.
            Item raw = Api.World.GetItem(new AssetLocation("alvolor", "brewraw-" + r.Verva));
            if (raw == null) { Spoil("wrong"); return; }
            // меньше пяти единиц отвара не бывает, количество кратно пяти
            int amount = System.Math.Max(5, (int)System.Math.Round(water.StackSize * Quality * BoilDown / 5) * 5);
            inventory[LiquidSlot].Itemstack = new ItemStack(raw, amount);
            inventory[LiquidSlot].MarkDirty();
            // Any foam miss or late drop selects the weak-result message. ResetBrew(false) keeps
            // Result and ResultArg for display.
            Result = Misses > 0 ? "cauldron-done-weak" : "cauldron-done";
            ResultArg = r.Verva + "|" + System.Math.Round(Quality * 100) + "|" + FoamMisses + "|" + DropBurns;
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/water-pour"), Pos, 0, null, false, 16, 0.6f);
            Api.Logger.Notification("[alvolor] котёл {0}: отвар {1}, {2} шт., пены пропущено {3}, захлёб {4}", Pos, r.Verva, amount, FoamMisses, DropBurns);
            ResetBrew(false);
        }

        void Spoil(string reason)
        {
            // The litres are read before the liquid is removed. They set the amount of rot: 4.2
            // litres give 5 rot, and at least 1 is always dropped.
            float water = Litres;
            inventory[LiquidSlot].Itemstack = null;
            inventory[LiquidSlot].MarkDirty();
            for (int i = HerbFirst; i < HerbFirst + HerbCount; i++)
                if (!inventory[i].Empty) { inventory[i].Itemstack = null; inventory[i].MarkDirty(); }
            Item rot = Api.World.GetItem(new AssetLocation("game:rot"));
            if (rot != null) Api.World.SpawnItemEntity(new ItemStack(rot, System.Math.Max(1, (int)System.Math.Ceiling(water))), Pos.ToVec3d().Add(0.5, 1.1, 0.5));
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/extinguish"), Pos, 0, null, false, 16, 0.7f);
            Api.Logger.Notification("[alvolor] котёл {0}: испорчено ({1}), шагов {2}, жар {3:0}", Pos, reason, Seq.Count, PotTemp);
            Result = "cauldron-spoil-" + reason;
            ResultArg = null;
            ResetBrew(false);
        }

        void ResetBrew(bool clearResult = true)
        {
            // Clears every step, timer and score field and the boil cycle position; fuel,
            // temperatures and the inventory are left as they are.
            Seq.Clear();
            CurSlot = -1; CurCode = null;
            Progress = Need = 0; StepWant = 0;
            stepHave = 0;
            Active = false;
            FoamMisses = DropBurns = Streak = 0;
            FoamIn = -1; FoamLeft = 0;
            foamMissedAt = 0;
            DropWarn = null; DropWarnLeft = 0;
            localWarn = null; localWarnLeft = 0;
            Tuned = Lagged = 0;
            stepJudged = stepLag = false;
            Boil = 0;
            if (clearResult) { Result = null; ResultArg = null; }
            MarkDirty();
        }

        // ложкой снимают пену
        public string Stir(IPlayer byPlayer)
        {
            // Returns null on success, otherwise a message key. With no foam up, the key says cold
            // if the step is not active, late within 20 s of a missed foam, and early in every
            // other case.
            if (!Brewing) return "stir-nothing";
            if (FoamLeft <= 0)
            {
                if (!Active) return "stir-cold";
                return Api.World.ElapsedMilliseconds - foamMissedAt < 20000 ? "stir-late" : "stir-early";
            }
            // Skimming clears the foam, ends the miss streak and schedules the next foam.
            FoamLeft = 0;
            Streak = 0;
            FoamIn = NextFoam();
            MarkDirty();
            return null;
        }

        // пока варка идёт, перечни и позиция слотов не меняются - несут данные варки
        public bool Locked { get { return Brewing; } }

        void OnClientTick(float dt)
        {
            try
            {
                // The timers count down locally between syncs, so warnings fade smoothly; the next
                // sync overwrites DropWarnLeft.
                if (localWarnLeft > 0) localWarnLeft = System.Math.Max(0, localWarnLeft - dt);
                if (DropWarnLeft > 0) DropWarnLeft = System.Math.Max(0, DropWarnLeft - dt);
                CheckPlacedHerb();
                // стадия вода/кипит/пена живёт в клиенте, между синками: если она
                // стала другой без изменения слотов, жидкость иначе не перерисуется
                if (inventory[LiquidSlot].Itemstack != null && meshStage != Stage)
                {
                    meshStage = Stage;
                    liquidMeshDirty = true;
                    Api.World.BlockAccessor.MarkBlockDirty(Pos);
                }
                fx?.Tick(dt);
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged. Later ones are swallowed without a message,
                // and the ticks keep running.
                if (!fxFailed) Api.Logger.Warning("[alvolor] котёл {0}: частицы: {1}", Pos, e); // каждые 0.1 с иначе
                fxFailed = true;                                                               // и первая цела
            }
        }

        public void Warn(string kind)
        {
            // Shown for seven seconds and synced without a redraw.
            DropWarn = kind;
            DropWarnLeft = 7;
            MarkDirty(false);
        }

        // собственную заметку и заметку сервера показываем в строке состояния
        public string WarnKey
        {
            get
            {
                // A local warning from CheckPlacedHerb takes priority over the one sent by the
                // server.
                if (localWarnLeft > 0 && localWarn != null) return "cauldron-drop-" + localWarn;
                if (DropWarnLeft > 0 && DropWarn != null) return "cauldron-drop-" + DropWarn;
                return null;
            }
        }

        // клиент сразу предупреждает, если положенная трава не подходит ни к одному рецепту
        void CheckPlacedHerb()
        {
            // Runs on the client for each new CurCode that arrives through sync. If no recipe
            // accepts it as the next step, a local "wrong" warning is shown for 7 s.
            if (Api == null || Api.Side != EnumAppSide.Client) return;
            AssetLocation code = CurCode;
            if (code == null || code.Equals(lastCheckedCur)) { lastCheckedCur = code; return; }
            lastCheckedCur = code;
            if (!VervaBrew.Candidates(Seq, Litres, code, LiquidCode).Any())
            {
                localWarn = "wrong";
                localWarnLeft = 7;
            }
        }

        /// <summary>
        /// Boiling requires both 96 degrees and a brew liquid.
        /// </summary>
        public bool Boiling { get { return PotTemp >= 96f && IsBrewLiquid(inventory[LiquidSlot].Itemstack); } }
        public bool HasWater { get { return IsBrewLiquid(inventory[LiquidSlot].Itemstack); } }
        public bool Foaming { get { return FoamLeft > 0; } }
        /// <summary>
        /// 4 means foam, 1 to 3 mean boil phase 0 to 2, and 0 means not boiling. Foam takes
        /// precedence over the boil phase.
        /// </summary>
        public int Stage { get { return Foaming ? STAGE_FOAM : (Boiling ? BoilPhase + 1 : 0); } }

        public float BoilPeriod { get { return boilPeriod; } }

        public string PhaseKey
        {
            get
            {
                // Outside boiling, the heating key appears only while the cauldron is lit and
                // holds a brew liquid.
                if (Boiling) return BoilPhase == 0 ? "cauldron-phase-early" : (BoilPhase == 1 ? "cauldron-phase-ok" : "cauldron-phase-late");
                return HasWater && Burning ? "cauldron-phase-heat" : null;
            }
        }

        // имена кэшируем по коду
        readonly Dictionary<AssetLocation, string> nameCache = new Dictionary<AssetLocation, string>();
        /// <summary>
        /// Display names are looked up once per code and kept in the cache from then on.
        /// </summary>
        string StackName(AssetLocation code)
        {
            if (code == null) return "?";
            if (nameCache.TryGetValue(code, out string c)) return c;
            return nameCache[code] = StackNameRaw(code);
        }

        string StackNameRaw(AssetLocation code)
        {
            // An item code is tried first, then a block code; if neither exists, the short code
            // text is returned.
            Item it = Api.World.GetItem(code);
            if (it != null) return new ItemStack(it).GetName();
            Block b = Api.World.GetBlock(code);
            return b == null ? code.ToShortString() : new ItemStack(b).GetName();
        }

        // что следующим кладут в котёл; текст кэшируется на 250 мс.
        // Ключ - длина seq + слот + код жидкости + литры + язык;
        // любое его изменение - и кэш сбрасывается
        public string WaitText()
        {
            // Reuses the text for up to 250 ms while the step count, current slot, liquid, litres
            // rounded to 0.01, and language are all unchanged.
            long now = Api?.World?.ElapsedMilliseconds ?? 0;
            AssetLocation liq = LiquidCode;
            double litres = System.Math.Round(Litres, 2);
            string lang = Lang.CurrentLocale;
            if (Seq.Count == waitSeq && CurSlot == waitCur && Equals(liq, waitLiq) && litres == waitLitres
                && lang == waitLang && now - waitAt < 250) return waitCached;
            waitSeq = Seq.Count; waitCur = CurSlot; waitLiq = liq; waitLitres = litres; waitLang = lang; waitAt = now;
            return waitCached = WaitTextRaw();
        }

        string WaitTextRaw()
        {
            float litres = Litres;
            // Example: 2 completed steps with a herb in progress give next = 3, displayed as step
            // 4. With no herb in progress, next is 2.
            int next = CurSlot >= 0 ? Seq.Count + 1 : Seq.Count; // индекс следующего шага
            var names = new List<string>(); int total = 0;
            // Only recipes that still have step next contribute: total is the longest recipe, and
            // names the distinct herb names.
            foreach (VervaBrewRecipe r in VervaBrew.Candidates(Seq, litres, CurSlot >= 0 ? CurCode : null, LiquidCode))
            {
                if (r.Steps.Count <= next) continue;
                total = System.Math.Max(total, r.Steps.Count);
                string n = StackName(r.Steps[next].Code);
                if (!names.Contains(n)) names.Add(n);
            }
            if (names.Count == 0 || total == 0) return null;
            // не больше четырёх вариантов
            while (names.Count > 4) names.RemoveAt(names.Count - 1);
            // At most four options are listed; any extra ones are dropped from the end of the
            // list.
            string txt = Lang.Get(CurSlot >= 0 ? "alvolor:cauldron-next-step" : "alvolor:cauldron-wait-step", next + 1, total, string.Join(" / ", names));
            // выложено меньше дозы - подсказываем, сколько нужно
            if (CurSlot >= 0 && StepWant > 0)
            {
                // Only the first herb slot whose herb is the one in progress is checked, and a
                // shortfall against the step's dose is reported.
                for (int i = HerbFirst; i < HerbFirst + HerbCount; i++)
                {
                    ItemStack s = inventory[i].Itemstack;
                    if (s == null || !s.Collectible.Code.Equals(CurCode)) continue;
                    if (s.StackSize < StepWant) txt += " " + Lang.Get("alvolor:cauldron-need-more", StepWant, s.StackSize);
                    break;
                }
            }
            // что выйдет, если класть дальше
            if (next > 0)
            {
                // The possible results are listed only when there are between one and four of
                // them.
                var may = new List<string>();
                foreach (VervaBrewRecipe r in VervaBrew.Candidates(Seq, litres, CurSlot >= 0 ? CurCode : null, LiquidCode))
                {
                    string vn = AlvoLorSystem.Get(r.Verva)?.Name() ?? r.Verva;
                    if (!may.Contains(vn)) may.Add(vn);
                }
                if (may.Count > 0 && may.Count <= 4) txt += "\n" + Lang.Get("alvolor:cauldron-may-yield", string.Join(" / ", may));
            }
            return txt;
        }

        public bool TryDropFromHand(IPlayer byPlayer, ItemSlot from)
        {
            ItemStack stack = from?.Itemstack;
            // Returns false for anything that is not an ingredient, so the caller can handle the
            // item itself; every other outcome reports the click as handled.
            if (stack == null || !VervaBrew.IsIngredient(stack)) return false;
            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (!HasWater)
            {
                LHNotice.Show(capi, "alvolor-cauldron-nowater", Lang.Get("alvolor:cgui-nowater"));
                return true;
            }
            ItemSlot slot = inventory[DropSlot];
            // Slot 1 must be empty or hold the same herb, with the standard ignored attributes
            // disregarded in the comparison.
            if (!slot.Empty && !slot.Itemstack.Equals(Api.World, stack, GlobalConstants.IgnoredStackAttributes))
            {
                LHNotice.Show(capi, "alvolor-cauldron-wait", Lang.Get("alvolor:cgui-busy", slot.Itemstack.GetName()));
                return true;
            }
            // Both sides run the checks above; only the server moves items. Holding shift moves
            // the whole stack, otherwise one item.
            if (Api.Side != EnumAppSide.Server) return true;
            int qty = byPlayer.Entity.Controls.ShiftKey ? stack.StackSize : 1;
            if (from.TryPutInto(Api.World, slot, qty) > 0)
            {
                from.MarkDirty();
                slot.MarkDirty();
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/environment/smallsplash"), Pos, 0, byPlayer, true, 12, 0.6f);
            }
            return true;
        }

        public void OnPlayerRightClick(IPlayer byPlayer)
        {
            if (Api.Side != EnumAppSide.Client) return;
            ICoreClientAPI capi = (ICoreClientAPI)Api;
            // A second right-click closes the open dialog. Opening sends the inventory open packet
            // and packet 1000, which the server answers with a permission check before opening.
            if (dialog == null)
            {
                var d = new GuiDialogCauldron(Lang.Get("alvolor:block-cauldron-cold"), Inventory, Pos, capi);
                if (d.IsDuplicate) return;
                dialog = d;
                // The field is cleared only if it still points to this dialog, so a newer dialog
                // is not lost.
                d.OnClosed += () => { if (dialog == d) dialog = null; };
                d.TryOpen();
                capi.Network.SendPacketClient(Inventory.Open(byPlayer));
                capi.Network.SendBlockEntityPacket(Pos, 1000, null);
            }
            else dialog.TryClose();
        }

        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            base.OnReceivedClientPacket(player, packetid, data);
            // Ids below 1000 are inventory packets. Denied players get a rollback; otherwise the
            // packet is applied and the chunk is marked modified so the change is saved.
            if (packetid < 1000) // своя проверка прав
            {
                var permA = new BlockEntity.CachedAccessPerms(Api.World, Pos, player);
                if (!permA.IsInteractingPlayerAllowedTo(EnumBlockAccessFlags.Use, true, "alvolorcauldron"))
                {
                    Inventory.InvNetworkUtil.SendInventoryRollback((IServerPlayer)player, packetid, data);
                    return;
                }
                Inventory.InvNetworkUtil.HandleClientPacket(player, packetid, data);
                Api.World.BlockAccessor.GetChunkAtBlockPos(Pos).MarkModified();
                return;
            }
            // 1001 closes the inventory for that player. 1000 opens it after the same permission
            // check.
            if (packetid == 1001) player.InventoryManager?.CloseInventory(Inventory);
            if (packetid == 1000)
            {
                var perm = new BlockEntity.CachedAccessPerms(Api.World, Pos, player);
                if (perm.IsInteractingPlayerAllowedTo(EnumBlockAccessFlags.Use, true, "alvolorcauldron"))
                    player.InventoryManager?.OpenInventory(Inventory);
            }
        }

        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            base.OnReceivedServerPacket(packetid, data);
            // The server's close packet closes the inventory on the client and disposes of the
            // dialog.
            if (packetid == 1001)
            {
                (Api.World as IClientWorldAccessor)?.Player.InventoryManager.CloseInventory(Inventory);
                dialog?.TryClose();
                dialog?.Dispose();
                dialog = null;
            }
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            dialog?.TryClose();
            dialog = null;
            // Stops the looping effect sound so it does not outlive the block.
            fx?.StopSound();
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            fx?.StopSound();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            dialog?.Dispose();
            fx?.StopSound();
        }

        /// <summary>
        /// localWarn, foamMissedAt, stepHave and the caches are not saved. After a reload, a stir
        /// with no foam up therefore reports "stir-early", and the next tick counts a placed stack
        /// as a new baseline.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("burning", Burning);
            tree.SetFloat("fireTemp", FireTemp);
            tree.SetFloat("potTemp", PotTemp);
            tree.SetFloat("burnLeft", BurnLeft);
            tree.SetFloat("burnMax", BurnMax);
            tree.SetInt("maxTemp", MaxTemp);
            // Null strings are saved as empty strings and read back as null.
            tree.SetString("seq", string.Join(";", Seq.Select(s => s.Item1 + "*" + s.Item2)));
            tree.SetInt("curSlot", CurSlot);
            tree.SetString("curCode", CurCode?.ToString() ?? "");
            tree.SetFloat("progress", Progress);
            tree.SetFloat("need", Need);
            tree.SetInt("stepWant", StepWant);
            tree.SetBool("active", Active);
            tree.SetFloat("stepMin", StepMin);
            tree.SetFloat("stepMax", StepMax);
            tree.SetInt("foamMisses", FoamMisses);
            tree.SetInt("dropBurns", DropBurns);
            tree.SetInt("streak", Streak);
            tree.SetString("dropWarn", DropWarn ?? "");
            tree.SetFloat("dropWarnLeft", DropWarnLeft);
            tree.SetFloat("foamIn", FoamIn);
            tree.SetFloat("foamLeft", FoamLeft);
            tree.SetString("result", Result ?? "");
            tree.SetString("resultArg", ResultArg ?? "");
            tree.SetFloat("boil", Boil);
            tree.SetFloat("boilPeriod", boilPeriod);
            tree.SetInt("tuned", Tuned);
            tree.SetInt("lagged", Lagged);
            tree.SetBool("stepJudged", stepJudged);
            tree.SetBool("stepLag", stepLag);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            // The old litres and an effects snapshot are taken before base loads the new
            // inventory, so changes can be detected afterwards.
            float was = Api != null ? Litres : -1;
            CauldronFx.Snap before = fx == null ? default(CauldronFx.Snap) : CauldronFx.Take(this);
            base.FromTreeAttributes(tree, worldForResolving);
            Burning = tree.GetBool("burning");
            FireTemp = tree.GetFloat("fireTemp", 20);
            PotTemp = tree.GetFloat("potTemp", 20);
            BurnLeft = tree.GetFloat("burnLeft");
            BurnMax = tree.GetFloat("burnMax");
            MaxTemp = tree.GetInt("maxTemp");
            Seq.Clear();
            // Each entry is split at its last '*'. Entries without a valid count are skipped.
            foreach (string chunk in (tree.GetString("seq", null) ?? "").Split(';', System.StringSplitOptions.RemoveEmptyEntries))
            {
                int star = chunk.LastIndexOf('*');
                if (star > 0 && int.TryParse(chunk.Substring(star + 1), out int q))
                    Seq.Add((new AssetLocation(chunk.Substring(0, star)), q));
            }
            CurSlot = tree.GetInt("curSlot", -1);
            string curCode = tree.GetString("curCode", null);
            CurCode = string.IsNullOrEmpty(curCode) ? null : new AssetLocation(curCode);
            Progress = tree.GetFloat("progress");
            Need = tree.GetFloat("need");
            StepWant = tree.GetInt("stepWant");
            Active = tree.GetBool("active");
            StepMin = tree.GetFloat("stepMin");
            StepMax = tree.GetFloat("stepMax");
            // When the "foamMisses" key is absent, the value stored under "misses" is used.
            FoamMisses = tree.GetInt("foamMisses", tree.GetInt("misses")); // раньше один счётчик
            DropBurns = tree.GetInt("dropBurns");
            DropWarn = tree.GetString("dropWarn", null);
            if (DropWarn == "") DropWarn = null;
            DropWarnLeft = tree.GetFloat("dropWarnLeft");
            Streak = tree.GetInt("streak");
            FoamIn = tree.GetFloat("foamIn", -1);
            FoamLeft = tree.GetFloat("foamLeft");
            Result = tree.GetString("result", null);
            if (Result == "") Result = null;
            ResultArg = tree.GetString("resultArg", null);
            if (ResultArg == "") ResultArg = null;
            Boil = tree.GetFloat("boil");
            boilPeriod = tree.GetFloat("boilPeriod", 20f);
            Tuned = tree.GetInt("tuned");
            Lagged = tree.GetInt("lagged");
            stepJudged = tree.GetBool("stepJudged");
            stepLag = tree.GetBool("stepLag");
            if (Api?.Side == EnumAppSide.Client)
            {
                // The mesh is rebuilt only when the amount changed by more than 0.001 litres.
                // Stage changes are handled in OnClientTick.
                if (System.Math.Abs(was - Litres) > 0.001f) { liquidMeshDirty = true; MarkDirty(true); }
                dialog?.UpdateContents();
                if (fx != null)  // эффекты на событие синхронизации, не на шаг
                {
                    // Effects react to the difference between the state before and after this
                    // sync.
                    try { fx.OnSync(before, CauldronFx.Take(this)); }
                    catch (System.Exception e) { Api.Logger.Warning("[alvolor] котёл {0}: частицы события: {1}", Pos, e.Message); }
                }
            }
        }

        const int STAGE_FOAM = 4; // стадия пены
        // радиус котла по высоте жидкости, в 1/16 блока
        static readonly float[] LiqY = { 6.2f, 7.1f, 8.0f, 8.9f, 9.8f, 10.7f, 11.6f };
        /// <summary>
        /// Pairs at the same index give a height and the vessel radius at that height; both are in
        /// sixteenths of a block.
        /// </summary>
        static readonly float[] LiqR = { 3.58f, 4.44f, 4.80f, 4.98f, 5.01f, 4.90f, 4.62f };

        /// <summary>
        /// At 1 litre or less the surface sits at 6.2, and at full capacity at 11.6. Example: 4.5
        /// litres of 8 give 3.5/7 = 0.5, so 8.9.
        /// </summary>
        public float LiquidY()
        {
            return 6.2f + 5.4f * GameMath.Clamp((Litres - 1f) / System.Math.Max(1f, CapacityLitres - 1f), 0f, 1f);
        }

        public float LiquidRadius(float y)
        {
            // Linear interpolation between neighbouring table entries, clamped at both ends.
            // Example: y 8.45 lies halfway between 8.0 and 8.9, giving 4.89.
            if (y <= LiqY[0]) return LiqR[0];
            for (int i = 1; i < LiqY.Length; i++)
            {
                if (y <= LiqY[i])
                    return GameMath.Lerp(LiqR[i - 1], LiqR[i], (y - LiqY[i - 1]) / (LiqY[i] - LiqY[i - 1]));
            }
            return LiqR[LiqR.Length - 1];
        }

        // грань из формы превращается в двенадцатиугольный диск из шести четырёхугольников,
        // с её нормалью и текстурой "contents"
        static MeshData LiquidDisc(MeshData face, TextureAtlasPosition tp)
        {
            // A face with fewer than four vertices, fewer than three indices, or no positions is
            // returned unchanged.
            if (face?.xyz == null || face.VerticesCount < 4 || face.Indices == null || face.IndicesCount < 3) return face;
            // Rim radius of the twelve-sided polygon, chosen so that its inscribed circle has
            // radius 1. Ru scales that unit to one sixteenth of a block, and OnTesselation later
            // scales it by the vessel radius.
            float R = 1f / (float)System.Math.Cos(System.Math.PI / 12);
            float Ru = 0.5f / 8f;
            float y = face.xyz[1];
            int a = face.Indices[0], b = face.Indices[1], c = face.Indices[2];
            // порядок обхода берём у исходной грани
            float ax = face.xyz[b * 3] - face.xyz[a * 3], az = face.xyz[b * 3 + 2] - face.xyz[a * 3 + 2];
            float bx = face.xyz[c * 3] - face.xyz[a * 3], bz = face.xyz[c * 3 + 2] - face.xyz[a * 3 + 2];
            // The sign of the cross product of the first triangle's edges matches the source
            // face's winding, so the disc faces the same way.
            bool flip = az * bx - ax * bz > 0;
            MeshData res = null;
            for (int t = 0; t < 6; t++)
            {
                MeshData d = face.Clone();
                d.VerticesCount = 4;
                for (int v = 0; v < 4; v++)
                {
                    float cx = 0f, cz = 0f;
                    if (v > 0)
                    {
                        // Each quad is the centre plus three rim points spaced 30 degrees apart;
                        // six quads cover the full circle.
                        double an = 2 * System.Math.PI * (2 * t + v - 1) / 12;
                        cx = (float)(R * System.Math.Cos(an));
                        cz = (float)(R * System.Math.Sin(an));
                    }
                    d.xyz[v * 3] = 0.5f + cx * Ru;
                    d.xyz[v * 3 + 1] = y;
                    d.xyz[v * 3 + 2] = 0.5f + cz * Ru;
                    if (tp != null && d.Uv != null)
                    {
                        // UVs map the disc's bounding square onto the atlas region of "contents".
                        d.Uv[v * 2] = tp.x1 + (tp.x2 - tp.x1) * (0.5f + cx / (2 * R));
                        d.Uv[v * 2 + 1] = tp.y1 + (tp.y2 - tp.y1) * (0.5f + cz / (2 * R));
                    }
                }
                int[] fa = flip ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 };
                for (int k = 0; k < 6; k++) d.Indices[k] = fa[k];
                d.IndicesCount = 6;
                if (res == null) res = d; else res.AddMeshData(d);
            }
            return res ?? face;
        }

        // подкрашиваем жидкость по стадии вода/кипит/пена
        static void Tint(MeshData m, int stage)
        {
            // Each colour channel is multiplied by the stage tint and then blended toward (235,
            // 230, 214). Example: red 200 in foam gives 200*0.45 + 235*0.55 = 219. Alpha is left
            // unchanged.
            if (m?.Rgba == null) return;
            float tr = 1, tg = 1, tb = 1, blend = 0;
            switch (stage)
            {
                case 1: tr = 0.78f; tg = 0.84f; tb = 0.95f; break;
                case 2: tr = 1.0f; tg = 1.0f; tb = 1.0f; blend = 0.12f; break;
                case 3: tr = 1.0f; tg = 0.72f; tb = 0.55f; break;
                case STAGE_FOAM: blend = 0.55f; break;
            }
            for (int i = 0; i + 2 < m.Rgba.Length && i / 4 < m.VerticesCount; i += 4)
            {
                m.Rgba[i] = (byte)GameMath.Clamp(m.Rgba[i] * tr * (1 - blend) + 235 * blend, 0, 255);
                m.Rgba[i + 1] = (byte)GameMath.Clamp(m.Rgba[i + 1] * tg * (1 - blend) + 230 * blend, 0, 255);
                m.Rgba[i + 2] = (byte)GameMath.Clamp(m.Rgba[i + 2] * tb * (1 - blend) + 214 * blend, 0, 255);
            }
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            ItemStack stack = inventory[LiquidSlot].Itemstack;
            // Returning false keeps the normal block mesh; the liquid is added on top of it.
            if (stack == null) return false;
            if (liquidMesh == null || liquidMeshDirty)
            {
                // The dirty flag is cleared before the build. If the build fails, nothing is drawn
                // until the next slot or stage change.
                liquidMeshDirty = false;
                liquidMesh = null;
                try
                {
                    ICoreClientAPI capi = (ICoreClientAPI)Api;
                    // The texture comes from the liquid's containable properties, or else from its
                    // "inContainerTexture" attribute.
                    CompositeTexture tex = BlockLiquidContainerBase.GetContainableProps(stack)?.Texture
                        ?? stack.Collectible.Attributes?["inContainerTexture"].AsObject<CompositeTexture>(null, stack.Collectible.Code.Domain);
                    Shape shape = Shape.TryGet(Api, new AssetLocation("alvolor", "shapes/block/cauldron-liquid.json"));
                    if (tex != null && shape != null)
                    {
                        // жидкость на этом блоке штатный BlockEntityLiquidContainer не рисует
                        var texSource = new ContainerTextureSource(capi, stack, tex);
                        capi.Tesselator.TesselateShape("alvolorcauldron", shape, out liquidMesh, texSource);
                        liquidMesh = LiquidDisc(liquidMesh, texSource["contents"]);
                        int stg = meshStage = Stage;
                        // The surface rises by a stage-dependent amount, in sixteenths, and is
                        // capped at 12.2. Example: 4.5 of 8 litres while boiling evenly gives 8.9
                        // + 0.35 = 9.25 and a radius of about 4.99.
                        float dip = stg == STAGE_FOAM ? 0.7f : (stg == 3 ? 0.9f : (stg == 2 ? 0.35f : 0f));
                        float y = System.Math.Min(12.2f, LiquidY() + dip);
                        float r = LiquidRadius(y);
                        // The disc is scaled horizontally about the block centre to the vessel
                        // radius at that height, then raised to the surface height.
                        liquidMesh.Scale(new Vec3f(0.5f, 0, 0.5f), r, 1, r);
                        liquidMesh.Translate(0, y / 16f, 0);
                        Tint(liquidMesh, stg);
                    }
                }
                catch (System.Exception e) { Api.Logger.Warning("[alvolor] котёл: жидкость не нарисовалась: {0}", e.Message); }
            }
            if (liquidMesh != null) mesher.AddMeshData(liquidMesh, 1);
            return false;
        }
    }
}
