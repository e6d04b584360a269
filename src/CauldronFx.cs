/*
 * Drives the client-side look and sound of one cauldron block from the state of its block entity.
 * Tick runs every frame. It works out a level of detail from the player's distance and the
 * particle setting, updates the looping fire and boil sounds, and then spends a per-tick particle
 * budget on foam, liquid, herb swirl, and fire or smoulder effects. OnSync compares two Snap
 * copies of the block entity's state and plays one-off bursts for the changes it finds. All
 * particle templates are static and shared, so every spawn first sets the size, velocity and
 * colour it needs.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace AlvoLor;

public class CauldronFx
{
    /// <summary>
    /// The block entity supplies position, temperatures, liquid level and brewing state; this class
    /// only reads it.
    /// </summary>
    private readonly BECauldron be;
    private readonly ICoreClientAPI capi;
    private readonly Random rnd;
    /// <summary>
    /// Looping fire sound, loaded while the block is lit and the player is near, and released
    /// otherwise.
    /// </summary>
    private ILoadedSound fireSound;
    private ILoadedSound boilSound;
    /// <summary>
    /// Current boil-loop volume, eased toward a phase target each tick rather than set directly.
    /// </summary>
    private float boilVol;
    /// <summary>
    /// Swirl angle in radians, advanced by Swirl so herb motes circle the surface over time.
    /// </summary>
    private float swirl;
    /// <summary>
    /// Earliest time, in seconds of world time, for the next one-shot cooking sound while the
    /// liquid is near boiling but not boiling.
    /// </summary>
    private double nextBoilSound;

    /// <summary>
    /// Earliest time, in seconds, to try loading the fire loop again, so a failed or stopped load
    /// is retried at most every 5 s.
    /// </summary>
    private double nextSoundTry;

    private const float FullDist = 20f, FarDist = 40f, SoundDist = 24f;
    /// <summary>
    /// Spawn allowance for one Tick. Chance and Roll draw from it, so a busy cauldron stays near
    /// this many particles per tick.
    /// </summary>
    private const int BudgetPerTick = 26;
    private int budget;

    private const double Cx = 0.5;
    private const double Cz = 0.5;
    /// <summary>
    /// Pot geometry in block units. PotBottom is the pot floor height, RimY the rim height, and
    /// RimR and PotR the rim and outer radii measured from the block centre.
    /// </summary>
    private const float PotBottom = 0.3f;
    private const float RimY = 0.82f;
    private const float RimR = 0.33f;
    private const float PotR = 0.36f;
    /// <summary>
    /// Time of the next outward ring of bubbles in boil phase 1, spaced 0.6 s apart.
    /// </summary>
    private double nextPulse;

    private static readonly AssetLocation SndCooking = new("game:sounds/effect/cooking");
    private float boilPitch = 1f;
    private static readonly AssetLocation SndSizzle = new("game:sounds/sizzle");
    private static readonly AssetLocation SndFire = new("game:sounds/environment/fireplace.ogg");

    public CauldronFx(BECauldron be, ICoreClientAPI capi)
    {
        this.be = be;
        this.capi = capi;
        rnd = capi.World.Rand;
    }


    /// <summary>
    /// Builds a particle template with one particle per spawn, zero spread and velocity, and no
    /// terrain collision. Callers fill in position, velocity and colour at spawn time.
    /// </summary>
    private static SimpleParticleProperties P(EnumParticleModel model, float life, float addLife,
        float minSize, float maxSize, float gravity)
        => new()
        {
            MinQuantity = 1f, AddQuantity = 0f,
            Color = ~0,
            MinPos = new Vec3d(), AddPos = new Vec3d(),
            MinVelocity = new Vec3f(), AddVelocity = new Vec3f(),
            LifeLength = life, addLifeLength = addLife,
            MinSize = minSize, MaxSize = maxSize,
            GravityEffect = gravity,
            ParticleModel = model,
            WithTerrainCollision = false,
            ShouldDieInLiquid = false,
        };

    /// <summary>
    /// Shared steam look: self-propelled, blown by wind, fading out and growing as it rises. The
    /// four steam templates differ only in size.
    /// </summary>
    private static SimpleParticleProperties SteamBase(float minSize, float maxSize)
    {
        var p = P(EnumParticleModel.Quad, 2.2f, 1.4f, minSize, maxSize, -0.01f);
        p.SelfPropelled = true;
        p.WindAffected = true;
        p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -70);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.6f);
        return p;
    }

    /// <summary>
    /// Runs a builder lambda, so a static template can be set up in several statements inside a
    /// field initializer.
    /// </summary>
    private static SimpleParticleProperties Mk(Func<SimpleParticleProperties> f)
    {
        return f();
    }


    /// <summary>
    /// Flame templates are cut down through GreenEvolve and BlueEvolve over their life, so they
    /// start pale and shift redder as they shrink and fade.
    /// </summary>
    private static readonly SimpleParticleProperties flameCore = Mk(() =>
    {
        var p = P(EnumParticleModel.Quad, 0.22f, 0.15f, 0.22f, 0.36f, 0);
        p.VertexFlags = 200;
        p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -14);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.25f);
        p.GreenEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -110);
        p.BlueEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -60);
        return p;
    });

    private static readonly SimpleParticleProperties flameLick = Mk(() =>
    {
        var p = P(EnumParticleModel.Quad, 0.3f, 0.15f, 0.16f, 0.26f, 0);
        p.VertexFlags = 160;
        p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -16);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.4f);
        p.GreenEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -90);
        p.WindAffected = true;
        return p;
    });

    /// <summary>
    /// Sparks are small cubes with positive gravity, so they arc up and fall back.
    /// </summary>
    private static readonly SimpleParticleProperties spark = Mk(() =>
    {
        var p = P(EnumParticleModel.Cube, 0.7f, 0.6f, 0.18f, 0.26f, 0.35f);
        p.VertexFlags = 255;
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.15f);
        p.GreenEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -140);
        p.WindAffected = true;
        return p;
    });

    private static readonly SimpleParticleProperties smoke = Mk(() =>
    {
        var p = P(EnumParticleModel.Quad, 4f, 3f, 0.25f, 0.45f, -0.01f);
        p.SelfPropelled = true;
        p.WindAffected = true;
        p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -150);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.4f);
        return p;
    });

    private static readonly SimpleParticleProperties steam = SteamBase(0.2f, 0.35f);
    private static readonly SimpleParticleProperties steamWisp = SteamBase(0.12f, 0.18f);
    private static readonly SimpleParticleProperties steamColumn = SteamBase(0.18f, 0.3f);
    private static readonly SimpleParticleProperties steamBillow = SteamBase(0.32f, 0.5f);

    private static readonly SimpleParticleProperties bubble = Mk(() =>
    {
        var p = P(EnumParticleModel.Cube, 0.25f, 0.25f, 0.25f, 0.45f, 0);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 0.5f);
        p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -10);
        return p;
    });

    private static readonly SimpleParticleProperties droplet = Mk(() =>
        P(EnumParticleModel.Cube, 0.5f, 0.3f, 0.3f, 0.5f, 0.75f));

    private static readonly SimpleParticleProperties mote = Mk(() =>
    {
        var p = P(EnumParticleModel.Cube, 0.55f, 0.35f, 0.25f, 0.4f, 0);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.15f);
        return p;
    });

    private static readonly SimpleParticleProperties foam = Mk(() =>
    {
        var p = P(EnumParticleModel.Cube, 0.9f, 0.5f, 0.6f, 1.1f, 0);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 0.4f);
        p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -6);
        return p;
    });

    private static readonly SimpleParticleProperties foamSpill = Mk(() =>
    {
        var p = P(EnumParticleModel.Cube, 1.3f, 0.6f, 0.45f, 0.7f, 0.18f);
        p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.2f);
        return p;
    });

    private static int Argb(int a, int r, int g, int b) => ColorUtil.ToRgba(a, r, g, b);
    /// <summary>
    /// Replaces the top byte with a, keeping the low three bytes. For example, WithAlpha(c, 230)
    /// keeps c's colour channels and sets the alpha to 230.
    /// </summary>
    private static int WithAlpha(int c, int a) => (c & 0x00FFFFFF) | (a << 24);
    /// <summary>
    /// Blends c toward white (~0) by weight w, so 0.3 moves it 30% of the way to white.
    /// </summary>
    private static int Lighten(int c, float w) => ColorUtil.ColorOverlay(c, ~0, w);

    private double R => rnd.NextDouble();
    /// <summary>
    /// Uniform random float in [a, b). Rf(0.2, 0.3) gives a radius between 0.2 and 0.3.
    /// </summary>
    private float Rf(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

    /// <summary>
    /// Gives a velocity range of v ± s on each axis: the minimum is v - s and the random extra is
    /// up to 2s. For example, vy 0.14 with sy 0.05 gives 0.09 to 0.19.
    /// </summary>
    private void SetVel(SimpleParticleProperties p,
        float vx, float vy, float vz, float sx, float sy, float sz)
    {
        p.MinVelocity.Set(vx - sx, vy - sy, vz - sz);
        p.AddVelocity.Set(2 * sx, 2 * sy, 2 * sz);
    }

    /// <summary>
    /// Spawns one burst of template p at an offset from the block corner. Spread works like
    /// SetVel's: x and z share spread, and y uses spreadY. Color is overwritten on the shared
    /// template each call.
    /// </summary>
    private void SpawnAt(SimpleParticleProperties p,
        double x, double y, double z, int color,
        float spread = 0f, float spreadY = 0f)
    {
        var bp = be.Pos;
        p.Color = color;
        p.MinPos.Set(bp.X + x - spread, bp.Y + y - spreadY, bp.Z + z - spread);
        p.AddPos.Set(2 * spread, 2 * spreadY, 2 * spread);
        capi.World.SpawnParticles(p);
    }


    /// <summary>
    /// Detail multiplier for the current tick or sync, from 0 to 1. It scales every Chance and
    /// Roll, and a few sound chances.
    /// </summary>
    private float lod = 1f;

    /// <summary>
    /// Picks a point on a circle of radius r around the block centre (0.5, 0.5). It returns x, z
    /// and the angle used. With no angle given, the angle is random. Passing R * rad gives points
    /// packed toward the centre, while Math.Sqrt(R) * rad spreads them evenly over the disc area.
    /// </summary>
    private (double, double, double) Ring(double r, double ang = double.NaN)
    {
        if (double.IsNaN(ang)) ang = R * Math.PI * 2;
        return (Cx + Math.Cos(ang) * r, Cz + Math.Sin(ang) * r, ang);
    }

    /// <summary>
    /// Turns an expected rate into a whole count. The integer part is always spawned, and the
    /// fraction adds one more with that probability. The count is capped by and taken from the
    /// budget. For example, 2.25 at lod 1 gives 2, or 3 one time in four.
    /// </summary>
    private int Chance(float perTick)
    {
        perTick *= lod;
        int n = (int)perTick;
        if (R < perTick - n) n++;
        n = Math.Min(n, budget);
        budget -= n;
        return n;
    }

    /// <summary>
    /// Single yes/no spawn with probability p scaled by lod. It succeeds only while budget remains,
    /// and it takes one unit of budget when it does.
    /// </summary>
    private bool Roll(double p)
    {
        if (budget <= 0 || R >= p * lod) return false;
        return budget-- > 0;
    }

    private int LiquidColor() => liqCols[rnd.Next(liqCols.Length)];
    private int HerbColor() => herbCols[rnd.Next(herbCols.Length)];

    /// <summary>
    /// Four colours sampled per tick and picked at random per particle, so one tick's particles
    /// vary in shade.
    /// </summary>
    private readonly int[] liqCols = new int[4];
    private readonly int[] herbCols = new int[4];

    /// <summary>
    /// Cache key for herbItem, so the item lookup runs only when the current herb code changes.
    /// </summary>
    private AssetLocation herbCode;
    private Item herbItem;

    /// <summary>
    /// Refills both palettes. Liquid colours are always resampled. Herb colours copy the liquid
    /// colours when no herb code is set, when the item can't be found, or when colour sampling
    /// throws, so swirl and foam still match the pot.
    /// </summary>
    private void SampleColors()
    {
        for (int i = 0; i < liqCols.Length; i++) liqCols[i] = SampleLiquid();

        var code = be.CurCode;
        if (code == null)
        {
            for (int i = 0; i < herbCols.Length; i++) herbCols[i] = liqCols[i];
            return;
        }

        if (!code.Equals(herbCode))
        {
            herbCode = code;
            herbItem = capi.World.GetItem(code);
        }

        var stack = herbItem != null ? new ItemStack(herbItem) : null;
        for (int i = 0; i < herbCols.Length; i++)
        {
            try
            {
                herbCols[i] = stack == null ? liqCols[i] : WithAlpha(herbItem.GetRandomColor(capi, stack), 230);
            }
            catch
            {
                herbCols[i] = liqCols[i];
            }
        }
    }

    /// <summary>
    /// Slot 0 holds the liquid. An empty slot and a water portion get fixed pale tints. Any other
    /// stack uses a random colour of its collectible at alpha 220, with a brown fallback if
    /// sampling throws.
    /// </summary>
    private int SampleLiquid()
    {
        var s = be.Inventory[0].Itemstack;
        if (s == null) return Argb(200, 200, 215, 225);
        if (s.Collectible.Code.Path == "waterportion")
            return Argb(200, 205, 222, 232);
        try { return WithAlpha(s.Collectible.GetRandomColor(capi, s), 220); }
        catch { return Argb(220, 120, 110, 70); }
    }

    /// <summary>
    /// Measures the squared distance from the player to the block centre. Within 20 blocks detail
    /// is 1, within 40 it is 0.4, and beyond that 0, all scaled by the particle setting. With no
    /// player entity it returns 0 and the largest distance, which turns both sounds off.
    /// </summary>
    private float Lod(out double dist2)
    {
        var ep = capi.World.Player?.Entity?.Pos;
        if (ep == null) { dist2 = double.MaxValue; return 0; }
        double dx = ep.X - (be.Pos.X + Cx), dy = ep.Y - (be.Pos.Y + 0.5), dz = ep.Z - (be.Pos.Z + Cz);
        dist2 = dx * dx + dy * dy + dz * dz;
        return (dist2 < FullDist * FullDist ? 1f : dist2 < FarDist * FarDist ? 0.4f : 0f) * ParticleLevel();
    }

    private float ParticleLevel()
    {
        // Reads the client's particleLevel setting (default 100) as a fraction clamped to 0 to 1,
        // and falls back to full detail if the read throws.
        try { return GameMath.Clamp(capi.Settings.Int.Get("particleLevel", 100) / 100f, 0, 1); }
        catch { return 1f; }
    }

    /// <summary>
    /// Sounds are updated before the early returns below, so they stop once the player walks away
    /// or detail drops to 0, even though no particles are drawn.
    /// </summary>
    public void Tick(float dt)
    {
        bool lit = be.Block?.Variant?["state"] == "lit";
        lod = Lod(out double dist2);
        UpdateSound(lit && dist2 < SoundDist * SoundDist);
        UpdateBoilSound(dt, lod > 0 && dist2 < SoundDist * SoundDist && be.Boiling && be.Litres > 0);
        if (lod <= 0) return;
        // The liquid shows effects only when there is some and it is at least 45 degrees or
        // foaming. A cold, unlit, cool-fire cauldron returns before spending any budget.
        bool alive = be.Litres > 0 && (be.PotTemp >= 45 || be.Foaming);
        if (!lit && be.FireTemp <= 60 && !alive) return;
        budget = BudgetPerTick;

        // Colours are sampled once per tick, before Foam, Liquid and Swirl pick from the palettes.
        if (alive) SampleColors();

        // Fire intensity from 0 to 1. For example, FireTemp 310 with MaxTemp 600 gives (310 - 20)
        // / (600 - 20) = 0.5. The divisor is never below 300.
        float f = GameMath.Clamp((be.FireTemp - 20f) / Math.Max(300f, Math.Max(be.MaxTemp, 600) - 20f), 0, 1);

        if (alive)
        {
            // Liquid height and radius come in sixteenths of a block. The radius is pulled in to
            // 85% so surface particles stay off the pot wall.
            double surf = be.LiquidY() / 16d;
            double rad = be.LiquidRadius(be.LiquidY()) / 16d * 0.85;
            // Foam runs before Liquid, so foam gets first call on the shared budget.
            if (be.Foaming) Foam(surf, rad);
            Liquid(dt, surf, rad);
            if (be.Active && be.CurCode != null)
                Swirl(dt, surf, rad);
        }

        // A lit fire always burns at intensity 0.15 or more. An unlit bed above 60 degrees
        // smoulders with k rising to 1 at 460, so 260 degrees gives 0.5.
        if (lit)
            Fire(Math.Max(0.15f, f));
        else if (be.FireTemp > 60)
            Smolder(GameMath.Clamp((be.FireTemp - 60) / 400f, 0, 1));
    }

    /// <summary>
    /// Flame cores rise from the middle of the bed, and both their size and their upward speed grow
    /// with f.
    /// </summary>
    private void Fire(float f)
    {
        int n = Chance(1 + 2.5f * f);
        for (int i = 0; i < n; i++)
        {
            var (cx, cz, _) = Ring(R * 0.17);
            flameCore.MinSize = 0.18f + 0.12f * f;
            flameCore.MaxSize = flameCore.MinSize + 0.14f;
            SetVel(flameCore, 0, 0.14f + 0.20f * f, 0, 0.03f, 0.05f, 0.03f);
            SpawnAt(flameCore, cx, 0.07 + R * 0.06, cz,
                Argb(255, 255, 238, 150));
        }

        // Licks grow with the square of f, so a low fire barely reaches the pot. They start at
        // radius 0.2 to 0.3, just below the pot floor, and move outward along the angle Ring
        // returned.
        n = Chance(0.3f + 2.2f * f * f);
        for (int i = 0; i < n; i++)
        {
            var (lx, lz, a) = Ring(Rf(0.2f, 0.3f));
            float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
            SetVel(flameLick, cos * 0.12f, 0.35f + 0.25f * f, sin * 0.12f, 0.03f, 0.06f, 0.03f);
            SpawnAt(flameLick, lx, PotBottom - 0.04 + R * 0.05, lz, Argb(255, 255, 196, 70));
        }

        // With f at 1, a Roll of 0.16 gives 1 to 2 sparks. Smoke curls up from just outside the
        // pot wall.
        if (Roll(0.04 + 0.12 * f)) Sparks(1 + (int)(R * 2 * f), f);
        if (Roll(0.12 + 0.25 * f))
        {
            var (px, pz, a) = Ring(PotR + Rf(0f, 0.04f));
            SetVel(smoke, (float)Math.Cos(a) * 0.02f, 0.2f + 0.1f * f, (float)Math.Sin(a) * 0.02f,
                0.02f, 0.04f, 0.02f);
            int g = 50 + rnd.Next(40);
            SpawnAt(smoke, px, 0.45 + R * 0.15, pz, Argb(110, g, g - 4, g - 8));
        }
    }

    /// <summary>
    /// Sparks start on a ring under the pot and fly outward and upward. power scales all three base
    /// speeds, and the bursts in OnSync use it for a stronger pop. This method draws no budget
    /// itself.
    /// </summary>
    private void Sparks(int n, float f, float power = 1f)
    {
        for (int i = 0; i < n; i++)
        {
            var (sx, sz, a) = Ring(Rf(0.28f, 0.40f));
            float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
            SetVel(spark, cos * 0.35f * power, (0.9f + 0.9f * f) * power, sin * 0.35f * power, 0.2f, 0.35f, 0.2f);
            SpawnAt(spark, sx, 0.15 + R * 0.15, sz, Argb(255, 255, 210, 90));
        }
    }

    /// <summary>
    /// One faint grey smoke wisp from the bed per success, more often as k rises.
    /// </summary>
    private void Smolder(float k)
    {
        if (!Roll(0.05 + 0.25 * k)) return;
        var (sx, sz, _) = Ring(R * 0.25);
        SetVel(smoke, 0, 0.12f, 0, 0.015f, 0.03f, 0.015f);
        int g = 95 + rnd.Next(30);
        SpawnAt(smoke, sx, 0.12, sz, Argb(70, g, g, g));
    }

    private void Liquid(float dt, double surf, double rad)
    {
        float t = be.PotTemp;

        // Surface steam chance rises linearly from 0 at 45 degrees to 0.35 at 100. At 72.5 degrees
        // it is 0.5 × 0.35 = 0.175.
        if (t >= 45 && Roll(GameMath.Clamp((t - 45) / 55f, 0, 1) * 0.35))
        {
            var (sx, sz, _) = Ring(R * rad);
            SetVel(steam, 0, 0.14f, 0, 0.03f, 0.04f, 0.03f);
            SpawnAt(steam, sx, surf + 0.02, sz, Argb(60, 235, 235, 235));
        }

        float amount = 0, violence = 0;
        // amount and violence stay 0 below 96 degrees, so the bubble, droplet and sound code below
        // is skipped.
        if (t >= 96)
        {
            if (be.Boiling)
            {
                float b = be.Boil;
                // Boil progress drives the stages. Below 0.38, amount ramps from 0.22 to 0.37. Up
                // to 0.62 it holds at 0.6. After that it climbs to 1, while violence rises from
                // 0.35 to 0.85.
                if (b < 0.38f) amount = 0.22f + 0.15f * (b / 0.38f);
                else if (b < 0.62f) amount = 0.6f;
                else
                {
                    float s = (b - 0.62f) / 0.38f;
                    amount = 0.85f + 0.15f * s;
                    violence = 0.35f + 0.5f * s;
                }

                // Inside the step window, violence ramps from 0 at 80% of the way from StepMin to
                // StepMax up to 1 at StepMax. With StepMin 100 and StepMax 120, 118 degrees gives
                // (0.9 - 0.8) / 0.2 = 0.5.
                if (be.StepMax > be.StepMin && t >= be.StepMin)
                    violence = Math.Max(violence, GameMath.Clamp(
                        ((t - be.StepMin) / (be.StepMax - be.StepMin) - 0.8f) / 0.2f, 0f, 1f));
            }
            else
            {
                amount = 0.7f;
            }
        }

        if (amount <= 0) return;
        int pale = Lighten(LiquidColor(), 0.30f);
        // While boiling, the base rate is a fixed 0.25, because BoilBubbles adds the
        // phase-specific bubbles. At the 0.7 simmer it is 2.24 per tick.
        int n = Chance(be.Boiling ? 0.25f : amount * 3.2f + violence * 4f);
        for (int i = 0; i < n; i++)
        {
            // The square root spreads bubbles evenly over the surface disc instead of crowding the
            // centre.
            var (bx, bz, _) = Ring(Math.Sqrt(R) * rad);
            bubble.MinSize = 0.22f + 0.15f * amount;
            bubble.MaxSize = bubble.MinSize + 0.20f + 0.25f * violence;
            SetVel(bubble, 0, 0.06f + 0.1f * amount, 0, 0.02f, 0.03f, 0.02f);

            SpawnAt(bubble, bx, surf + 0.01, bz, WithAlpha(pale, 210));
        }


        // Boiling hands steam to BoilSteam. A simmer above 0.5 amount gets its own steam, which
        // grows denser with violence.
        if (be.Boiling)
        {
            BoilSteam(surf, rad);
            BoilBubbles(surf, rad);
        }
        else if (amount > 0.5f && Roll((amount - 0.4f) * 0.35))
        {
            var (sx, sz, _) = Ring(R * rad);
            SetVel(steam, 0, 0.18f + 0.12f * amount, 0, 0.04f, 0.04f, 0.04f);
            SpawnAt(steam, sx, surf + 0.03, sz, Argb(70 + (int)(50 * violence), 238, 238, 238));
        }

        if (violence > 0)
        {
            n = Chance(violence * 1.2f);
            for (int i = 0; i < n; i++)
            {
                var (dx, dz, a) = Ring(R * rad);
                SetVel(droplet, (float)Math.Cos(a) * 0.25f, 0.7f + 0.4f * violence,
                    (float)Math.Sin(a) * 0.25f, 0.15f, 0.15f, 0.15f);
                SpawnAt(droplet, dx, surf + 0.02, dz, WithAlpha(LiquidColor(), 230));
            }
        }

        // A one-shot cooking sound for the simmer, at 3.2 to 5.7 s intervals, shortened by up to
        // 1.6 s as violence rises. While boiling, the loop in UpdateBoilSound plays instead.
        double now = capi.World.ElapsedMilliseconds / 1000.0;
        if (!be.Boiling && amount > 0.45f && now > nextBoilSound)
        {
            nextBoilSound = now + 3.2 + R * 2.5 - violence * 1.6;
            capi.World.PlaySoundAt(SndCooking, be.Pos.X + Cx, be.Pos.Y + surf, be.Pos.Z + Cz, null,
                true, 12f, 0.12f + 0.25f * amount);
        }
    }

    /// <summary>
    /// Phase 0 gives faint bluish wisps, phase 1 a tight central column, and later phases wide
    /// brownish billows thrown outward.
    /// </summary>
    private void BoilSteam(double surf, double rad)
    {
        switch (be.BoilPhase)
        {
            case 0:
                if (Roll(0.14))
                {
                    var (sx, sz, _) = Ring(R * rad * 0.8);
                    SetVel(steamWisp, 0, 0.07f, 0, 0.035f, 0.02f, 0.035f);
                    SpawnAt(steamWisp, sx, surf + 0.02, sz, Argb(30, 198, 214, 232));
                }

                break;
            case 1:
                // The column pulses three times per unit of Boil progress, giving 1 to 3 particles
                // a tick. This case spawns without drawing budget.
                float pulse = 0.5f + 0.5f * (float)Math.Sin(be.Boil * Math.PI * 6);
                int n = 1 + (int)(pulse * 2.2f);
                for (int i = 0; i < n; i++)
                {
                    var (sx, sz, _) = Ring(R * 0.06);
                    SetVel(steamColumn, 0, 0.26f + 0.03f * pulse, 0, 0.008f, 0.02f, 0.008f);
                    SpawnAt(steamColumn, sx, surf + 0.03, sz, Argb(120, 250, 250, 246));
                }

                break;
            default:
                for (int i = Chance(2.1f); i-- > 0;)
                {
                    var (sx, sz, a) = Ring(R * rad);
                    SetVel(steamBillow, (float)Math.Cos(a) * 0.11f, 0.28f,
                        (float)Math.Sin(a) * 0.11f, 0.07f, 0.08f, 0.07f);
                    SpawnAt(steamBillow, sx, surf + 0.03, sz, Argb(170, 150, 118, 92));
                }

                // Rare splash sound while boiling hard, made rarer at lower detail.
                if (R < 0.05 * lod)
                    capi.World.PlaySoundAt(new AssetLocation("game:sounds/environment/smallsplash"),
                        be.Pos.X + Cx, be.Pos.Y + surf, be.Pos.Z + Cz, null,
                        true, 10f, 0.18f);
                break;
        }
    }

    /// <summary>
    /// Phase 0 gives small bluish bubbles near the wall, from 82% to 98% of the radius. Phase 1
    /// gives a central cluster plus a timed ring. Later phases give large darkened bubbles across
    /// the whole surface and splashing droplets.
    /// </summary>
    private void BoilBubbles(double surf, double rad)
    {
        int bright = Lighten(LiquidColor(), 0.30f);
        double now = capi.World.ElapsedMilliseconds / 1000.0;
        switch (be.BoilPhase)
        {
            case 0:
            {
                int n = Chance(0.9f);
                for (int i = 0; i < n; i++)
                {
                    var (bx, bz, _) = Ring(rad * Rf(0.82f, 0.98f));
                    bubble.MinSize = 0.12f;
                    bubble.MaxSize = 0.18f;
                    SetVel(bubble, 0, 0.04f, 0, 0.01f, 0.01f, 0.01f);
                    SpawnAt(bubble, bx, surf + 0.01, bz, WithAlpha(Argb(255, 170, 190, 215), 200));
                }
            }
                break;
            case 1:
            {
                int n = Chance(2.2f);
                for (int i = 0; i < n; i++)
                {
                    var (bx, bz, _) = Ring(rad * 0.25 * R);
                    bubble.MinSize = 0.3f;
                    bubble.MaxSize = 0.45f;
                    SetVel(bubble, 0, 0.12f, 0, 0.02f, 0.03f, 0.02f);
                    SpawnAt(bubble, bx, surf + 0.015, bz, WithAlpha(bright, 225));
                }

                // Every 0.6 s, ten bubbles spaced π/5 (36°) apart, with a little jitter, push
                // outward from 30% of the radius. The loop stops early once the budget runs out.
                if (now >= nextPulse)
                {
                    nextPulse = now + 0.6;
                    for (int i = 0; i < 10 && budget > 0; i++)
                    {
                        double a = i * Math.PI / 5 + R * 0.3;
                        var (bx, bz, _) = Ring(rad * 0.3, a);
                        bubble.MinSize = 0.22f;
                        bubble.MaxSize = 0.3f;
                        SetVel(bubble, (float)Math.Cos(a) * 0.32f, 0.03f,
                            (float)Math.Sin(a) * 0.32f, 0.01f, 0.01f, 0.01f);
                        SpawnAt(bubble, bx, surf + 0.012, bz, WithAlpha(bright, 235));
                        budget--;
                    }
                }
            }
                break;
            default:
            {
                int n = Chance(5f);
                for (int i = 0; i < n; i++)
                {
                    var (bx, bz, _) = Ring(rad * Math.Sqrt(R));
                    bubble.MinSize = 0.45f;
                    bubble.MaxSize = 0.8f;
                    SetVel(bubble, 0, 0.2f, 0, 0.05f, 0.06f, 0.05f);
                    // Large bubbles and droplets are blended toward brown, so a hard boil looks
                    // murkier than the raw liquid colour.
                    int c = ColorUtil.ColorOverlay(bright, Argb(255, 120, 70, 40), 0.45f);
                    SpawnAt(bubble, bx, surf + 0.02, bz, WithAlpha(c, 235));
                }

                n = Chance(1.6f);
                for (int i = 0; i < n; i++)
                {
                    var (dx, dz, a) = Ring(rad * 0.8);
                    SetVel(droplet, (float)Math.Cos(a) * 0.35f, 0.9f, (float)Math.Sin(a) * 0.35f,
                        0.15f, 0.2f, 0.15f);
                    int c = ColorUtil.ColorOverlay(LiquidColor(), Argb(255, 110, 60, 30), 0.5f);
                    SpawnAt(droplet, dx, surf + 0.03, dz, WithAlpha(c, 240));
                }
            }
                break;
        }
    }

    /// <summary>
    /// While off, any loaded loop is stopped and released and the volume reset, so the next start
    /// fades in from zero.
    /// </summary>
    private void UpdateBoilSound(float dt, bool on)
    {
        if (!on)
        {
            if (boilSound != null)
            {
                boilSound.Stop();
                boilSound.Dispose();
                boilSound = null;
            }

            boilVol = 0;
            return;
        }

        if (boilSound == null)
        {
            // The loop starts almost silent and at a random playback position. Several cauldrons
            // started together then don't play in step.
            boilSound = capi.World.LoadSound(new SoundParams
            {
                Location = SndCooking, ShouldLoop = true,
                Position = be.Pos.ToVec3f().Add(0.5f, 0.7f, 0.5f),
                DisposeOnFinish = false, Volume = 0.01f, Range = 14f
            });
            // If loading fails, nothing else is touched this tick, and the next Tick tries again.
            if (boilSound == null) return;
            boilSound.Start();
            boilSound.PlaybackPosition = boilSound.SoundLengthSeconds * (float)R;
        }

        // Higher phases get louder and lower: phase 0 is 0.12 at pitch 1.45, phase 1 is 0.38 at
        // 1.0, and later phases 0.75 at 0.72.
        float goal = be.BoilPhase switch { 0 => 0.12f, 1 => 0.38f, _ => 0.75f };
        float goalPitch = be.BoilPhase switch { 0 => 1.45f, 1 => 1.0f, _ => 0.72f };
        // Each tick closes a share of the gap to the target, capped at all of it. At dt 0.05, k is
        // 0.125, so volume moves 12.5% of the way.
        float k = Math.Min(1f, dt * 2.5f);
        boilVol += (goal - boilVol) * k;
        boilPitch += (goalPitch - boilPitch) * k;
        boilSound.SetVolume(boilVol);
        boilSound.SetPitch(boilPitch);
    }

    /// <summary>
    /// Two motes spawn on opposite sides each tick, π apart, outside the budget. Their velocity is
    /// along the tangent (-sin, cos), so they circle the surface as the swirl angle turns at 2.6
    /// rad/s.
    /// </summary>
    private void Swirl(float dt, double surf, double rad)
    {
        swirl += dt * 2.6f;
        for (int i = 0; i < 2; i++)
        {
            double ang = swirl + i * Math.PI + (R - 0.5) * 0.5;
            var (mx, mz, _) = Ring(rad * (0.35 + R * 0.5), ang);
            float tx = (float)-Math.Sin(ang), tz = (float)Math.Cos(ang);
            SetVel(mote, tx * 0.22f, 0.015f, tz * 0.22f, 0.02f, 0.01f, 0.02f);
            SpawnAt(mote, mx, surf + 0.012, mz, HerbColor());
        }
    }

    private void Foam(double surf, double rad)
    {
        // Coverage grows as FoamLeft drops from 8 to 0. FoamLeft 2 gives 0.75, and values of 8 or
        // more give 0.
        float cov = GameMath.Clamp(1f - be.FoamLeft / 8f, 0, 1);

        int cream = ColorUtil.ColorOverlay(HerbColor(), Argb(230, 236, 232, 214), 0.72f);
        // Foam rises to 0.16 above the liquid at full coverage, but always stays just under the
        // rim.
        double top = Math.Min(surf + 0.03 + 0.16 * cov, RimY - 0.01);

        int n = Chance(2f + 5f * cov);
        for (int i = 0; i < n; i++)
        {
            var (fx, fz, _) = Ring(Math.Sqrt(R) * (rad + 0.03));
            SetVel(foam, 0, 0.02f + 0.05f * cov, 0, 0.02f, 0.015f, 0.02f);
            SpawnAt(foam, fx, surf + R * (top - surf), fz, WithAlpha(cream, 230));
        }

        if (cov > 0.5f)
        {
            // Over half coverage, foam spills from just outside the rim. The rate rises from 0.6
            // at 0.5 coverage to 3.0 at full coverage.
            n = Chance(0.6f + 2.4f * (cov - 0.5f) * 2);
            for (int i = 0; i < n; i++)
            {
                var (fx, fz, a) = Ring(RimR + 0.02);
                SetVel(foamSpill, (float)Math.Cos(a) * 0.08f, 0.02f, (float)Math.Sin(a) * 0.08f,
                    0.02f, 0.02f, 0.02f);
                SpawnAt(foamSpill, fx, RimY + 0.01, fz, WithAlpha(cream, 235));
            }
        }

        // Near full coverage, a sizzle and steam from the pot base now and then, as if foam ran
        // down onto the fire.
        if (cov > 0.75f && R < 0.08 * lod)
        {
            capi.World.PlaySoundAt(SndSizzle, be.Pos.X + Cx, be.Pos.Y + 0.2, be.Pos.Z + Cz, null,
                true, 10f, 0.25f);
            for (int i = 0; i < 4; i++)
            {
                var (px, pz, _) = Ring(Rf(0.25f, PotR));
                SetVel(steam, 0, 0.3f, 0, 0.05f, 0.05f, 0.05f);
                SpawnAt(steam, px, 0.15, pz, Argb(90, 240, 240, 240));
            }
        }
    }


    /// <summary>
    /// Copy of the block entity fields that OnSync compares, so changes can be spotted between an
    /// earlier state and a later one.
    /// </summary>
    public struct Snap
    {
        public bool Burning, Foaming, Brewing;
        public int Misses, Streak, Steps, Tuned, Lagged;
        public float BurnLeft;
        public string Result;
    }

    public static Snap Take(BECauldron b) => new()
    {
        Burning = b.Burning, Foaming = b.FoamLeft > 0,
        Brewing = b.Brewing, Misses = b.Misses, Streak = b.Streak,
        Steps = b.Seq.Count, BurnLeft = b.BurnLeft, Result = b.Result,
        Tuned = b.Tuned, Lagged = b.Lagged
    };

    /// <summary>
    /// was is the earlier snapshot and now the later one. Each change found plays its own burst,
    /// and several can fire on one call. Detail is recomputed here, because no Tick may have run
    /// yet.
    /// </summary>
    public void OnSync(Snap was, Snap now)
    {
        lod = Lod(out _);
        if (lod <= 0) return;
        budget = 400;
        // Colours are sampled only when there is liquid. Otherwise the palettes keep their last
        // values.
        if (be.Litres > 0) SampleColors();

        double surf = be.LiquidY() / 16d, rad = be.LiquidRadius(be.LiquidY()) / 16d * 0.85;

        // Newly lit: a large spark burst and a smoke puff. Still burning with more than one unit
        // more BurnLeft counts as refuelling, and gets a smaller spark burst.
        if (!was.Burning && now.Burning)
        {
            Sparks(18, 1f, 1.2f);
            Puff(0.2, 0.2, 8, Argb(90, 120, 115, 110), 0.15f);
        }
        else if (was.Burning && now.Burning && now.BurnLeft > was.BurnLeft + 1)
        {
            Sparks(12, 1f, 1.1f);
        }

        if (was.Burning && !now.Burning)
            Puff(0.15, 0.22, 14, Argb(110, 225, 225, 225), 0.2f);

        // Foam cleared while the streak is 0 during brewing plays a splash.
        if (was.Foaming && !now.Foaming && now.Streak == 0 && now.Brewing)
            Splash(surf, rad);

        if (now.Misses > was.Misses && now.Brewing)
            Puff(surf + 0.03, rad, 16, Argb(150, 70, 52, 36), 0.25f);

        // An added step puffs steam tinted by the herb colour, rising at 0.3.
        if (now.Steps > was.Steps && now.Brewing)
            Puff(surf + 0.03, rad, 18, WithAlpha(Lighten(HerbColor(), 0.35f), 150), 0.3f);

        if (now.Tuned > was.Tuned && now.Brewing)
        {
            // Ring of 24 evenly spaced steam jets at 75% of the liquid radius.
            for (int i = 0; i < 24; i++)
            {
                var (sx, sz, _) = Ring(rad * 0.75, i / 24.0 * Math.PI * 2);
                SetVel(steam, 0, 0.35f, 0, 0.01f, 0.02f, 0.01f);
                SpawnAt(steam, sx, surf + 0.04, sz, Argb(110, 246, 246, 240));
            }
        }

        // Motes with downward velocity look like herb sinking under the surface.
        if (now.Lagged > was.Lagged && now.Brewing)
        {
            capi.World.PlaySoundAt(new AssetLocation("game:sounds/environment/smallsplash"),
                be.Pos.X + Cx, be.Pos.Y + surf, be.Pos.Z + Cz, null, true, 10f, 0.4f);
            for (int i = 0; i < 12; i++)
            {
                var (lx, lz, _) = Ring(R * rad);
                SetVel(mote, 0, -0.05f, 0, 0.01f, 0.01f, 0.01f);
                SpawnAt(mote, lx, surf + 0.02, lz, HerbColor());
            }
        }

        // Only a changed, non-null Result fires, and the reaction is chosen by its prefix.
        if (now.Result != was.Result && now.Result != null)
        {
            if (now.Result.StartsWith("cauldron-done"))
            {
                Puff(surf + 0.03, rad, 26, WithAlpha(Lighten(LiquidColor(), 0.45f), 140), 0.35f);
                for (int i = 0; i < 16; i++)
                {
                    var (mx, mz, _) = Ring(R * rad);
                    // The shared mote template is changed only for these spawns and set back
                    // afterward, so later swirl motes keep their normal life and flags.
                    mote.LifeLength = 2.2f;
                    SetVel(mote, 0, 0.25f, 0, 0.04f, 0.08f, 0.04f);
                    mote.VertexFlags = 90;
                    SpawnAt(mote, mx, surf + 0.05, mz, Argb(220, 240, 226, 160));
                    mote.LifeLength = 0.55f;
                    mote.VertexFlags = 0;
                }
            }
            else if (now.Result.StartsWith("cauldron-spoil"))
            {
                // Spoiled: dark smoke from near the rim and brown droplets thrown outward.
                Puff(RimY - 0.1, RimR, 32, Argb(160, 34, 30, 28), 0.3f);
                for (int i = 0; i < 24; i++)
                {
                    var (dx, dz, a) = Ring(R * RimR);
                    SetVel(droplet, (float)Math.Cos(a) * 0.5f, 0.8f, (float)Math.Sin(a) * 0.5f,
                        0.20f, 0.25f, 0.20f);
                    SpawnAt(droplet, dx, RimY, dz, Argb(230, 92, 70, 40));
                }
            }
        }
    }

    /// <summary>
    /// n steam particles spread evenly over a disc of radius r at height y, rising at up plus up to
    /// 0.15. It draws no budget.
    /// </summary>
    private void Puff(double y, double r, int n, int color, float up)
    {
        for (int i = 0; i < n; i++)
        {
            var (sx, sz, _) = Ring(Math.Sqrt(R) * r);
            SetVel(steam, 0, up + Rf(0, 0.15f), 0, 0.08f, 0.05f, 0.08f);
            SpawnAt(steam, sx, y, sz, color);
        }
    }

    /// <summary>
    /// 28 droplets evenly spaced at 70% of the radius. Their velocity is mostly tangential with a
    /// slight outward push, so the splash spins, followed by a small white puff.
    /// </summary>
    private void Splash(double surf, double rad)
    {
        int bright = WithAlpha(Lighten(LiquidColor(), 0.2f), 230);
        for (int i = 0; i < 28; i++)
        {
            double a = i / 28.0 * Math.PI * 2;
            var (sx, sz, _) = Ring(rad * 0.7, a);
            float tx = (float)-Math.Sin(a), tz = (float)Math.Cos(a);
            SetVel(droplet, tx * 0.45f + (float)Math.Cos(a) * 0.1f, 0.45f,
                tz * 0.45f + (float)Math.Sin(a) * 0.1f, 0.06f, 0.12f, 0.06f);
            SpawnAt(droplet, sx, surf + 0.02, sz, bright);
        }

        Puff(surf + 0.03, rad, 8, Argb(80, 240, 240, 240), 0.2f);
    }


    /// <summary>
    /// While lit, a new loop is loaded only if none is playing and the 5 s retry gap has passed.
    /// Any old handle is released before it is replaced.
    /// </summary>
    private void UpdateSound(bool lit)
    {
        if (lit)
        {
            double now = capi.World.ElapsedMilliseconds / 1000.0;
            if ((fireSound == null || !fireSound.IsPlaying) && now >= nextSoundTry)
            {
                nextSoundTry = now + 5;
                fireSound?.Dispose();
                fireSound = capi.World.LoadSound(new SoundParams
                {
                    Location = SndFire,
                    ShouldLoop = true,
                    Position = be.Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 0.55f,
                    Range = 16f
                });
                if (fireSound != null)
                {
                    fireSound.Start();
                    fireSound.PlaybackPosition = fireSound.SoundLengthSeconds * (float)R;
                }
            }
        }
        else
        {
            StopFire();
        }
    }

    private void StopFire()
    {
        fireSound?.Stop();
        fireSound?.Dispose();
        fireSound = null;
    }

    /// <summary>
    /// Releases both loops. A later Tick loads them again whenever their conditions hold.
    /// </summary>
    public void StopSound()
    {
        boilSound?.Stop();
        boilSound?.Dispose();
        boilSound = null;
        fireSound?.Stop();
        fireSound?.Dispose();
        fireSound = null;
    }
}
