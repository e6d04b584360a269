/*
 * Turns the per-player effect values that the server writes into the player's "alvolorFx" watched
 * tree into client-side sensations. Init resets all static state and registers Tick every 50 ms,
 * plus a handler on in-world actions. Each Tick reads the tree once into fxTree, and Fx reads from
 * that cached copy for the rest of the pass. Phantom footsteps and melodies are queued with play
 * times and sounded once those times pass, and camera shakes fire at random with per-second rates.
 * The results land in the ScreenFx.Target slots and HeartBpm, while other online players' retch
 * and choke animations are tracked by entity id so they start and stop only on changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using LHCore;

namespace AlvoLor
{
    public static class VervaClientFx
    {
        /// <summary>
        /// Set by Init; every helper dereferences it, so none of them may run before Init.
        /// </summary>
        private static ICoreClientAPI capi;
        private static readonly Random rnd = new();
        /// <summary>
        /// Queued phantom footsteps as (play time in seconds of world elapsed time, position, step
        /// index); Tick sounds and drops entries whose time has come, and a new walk is queued only
        /// while this list is empty.
        /// </summary>
        private static readonly List<(double at, Vec3d pos, int n)> steps = new();
        /// <summary>
        /// Entity ids whose retch animation is running; HashSet.Add and Remove returning true mark
        /// the start and end transitions.
        /// </summary>
        private static readonly HashSet<long> retching = new();
        private static readonly HashSet<long> choking = new();
        /// <summary>
        /// Per choking entity id, the world time in seconds at which its next gasp sound is due.
        /// </summary>
        private static readonly Dictionary<long, double> nextGasp = new();
        /// <summary>
        /// int.MinValue means no beat has been seen yet, so the first phase read only syncs and
        /// plays nothing.
        /// </summary>
        private static int lastBeat = int.MinValue;
        /// <summary>
        /// Refreshed at the start of each Tick; when it is null, Fx returns 0 for every key.
        /// </summary>
        private static ITreeAttribute fxTree;
        private const float PlayersEvery = 0.2f;

        /// <summary>
        /// Clears every queue, set, cache and timer so a new session starts from zero, then
        /// initialises the overlay and HUD and hooks the tick and action events.
        /// </summary>
        public static void Init(ICoreClientAPI api)
        {
            fxWarned = false;
            capi = api;
            retching.Clear(); choking.Clear(); nextGasp.Clear();
            steps.Clear(); voice.Clear();
            lastNod = lastRetch = lastChoke = blackLeft = retchPulse = flash = 0;
            lastBeat = int.MinValue;
            fogOn = false; playersAcc = 0f;
            talkUtil = null; talkMethod = null; hurtArgs = null; fxTree = null;
            LHHang.ClearClientCache();
            LHOverlay.Init(api);
            MorokHud.Init(api);
            api.Event.RegisterGameTickListener(LHTicks.W("VervaClientFx:57 Tick", Tick), 50);
            api.Input.InWorldAction += OnAction;
        }

        /// <summary>
        /// Null anywhere along the chain yields null, which Tick treats as having no player and
        /// answers by clearing all screen targets.
        /// </summary>
        private static EntityPlayer Me => capi?.World?.Player?.Entity;

        private static void OnAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            // While the local player's retch value is above zero, every action press (on == true)
            // is marked PreventSubsequent and so blocked; releases still pass through.
            if (on && VervaFx.Get(Me, "retch") > 0f) handled = EnumHandling.PreventSubsequent;
        }

        /// <summary>
        /// Applies the fog under one fixed key, so each call replaces the previous modifier, and
        /// fogOn makes sure the removal happens only once after k drops to zero.
        /// </summary>
        private static void Blind(float k, float range)
        {
            var mods = capi.Ambient.CurrentModifiers;
            if (k <= 0)
            {
                if (fogOn) { mods.Remove("alvolorblind"); fogOn = false; }
                return;
            }
            // Density is 3.5 divided by the range floored at 2, and a non-positive range counts as
            // 5: range 5 gives 0.7, range 1 is floored to 2 and gives 1.75, range 10 gives 0.35.
            float density = 3.5f / Math.Max(2f, range <= 0 ? 5f : range);
            var mod = new AmbientModifier
            {
                FogColor = new WeightedFloatArray(new float[] { 0.82f, 0.82f, 0.78f }, k),
                FogDensity = new WeightedFloat(density, k),
                FogMin = new WeightedFloat(0.6f, k)
            }.EnsurePopulated();
            mods["alvolorblind"] = mod;
            fogOn = true;
        }

        /// <summary>
        /// Per-tick odds are perSecond * dt; at 0.22 per second and dt 0.05 that gives 0.011, so
        /// the event averages about 0.22 times a second.
        /// </summary>
        private static bool Chance(float perSecond, float dt) => rnd.NextDouble() < perSecond * dt;

        // крики зверей: дальние и ближние
        private static readonly (string, int)[] FarCalls = {
            ("wolf/howl", 7), ("hooved/large/redstag/roar", 3), ("hooved/large/redstag/bellow", 2),
            ("bear/growl", 2), ("fox/yip", 0), ("hyena/laugh", 0), ("hooved/medium/deer-call", 3),
            ("animal/mammal/hooved/deer/elk-bugle", 2), ("chicken/rooster-call", 0), ("goat/bleatweird", 0),
            ("wolf/pup-howl", 2)
        };
        /// <summary>
        /// Each pair is a sound name and the count of numbered variants; Pick adds a random suffix
        /// from 1 to that count, and 0 means the bare name with no suffix.
        /// </summary>
        private static readonly (string, int)[] NearCalls = {
            ("wolf/growl", 4), ("bear/growl", 2), ("fox/growl", 0), ("hyena/growl", 0), ("pig/idle", 0),
            ("sheep/idle", 0), ("raccoon/idle", 0), ("hooved/generic/sniff", 0), ("chicken/hen-idle", 4),
            ("hooved/small/strange/mew", 3), ("goat/bleat", 4), ("bear/aggro", 0)
        };
        /// <summary>
        /// Instrument folder names under game:sounds/voice, each played with file numbers 1 to 7.
        /// </summary>
        private static readonly string[] TraderVoices = {
            "altoflute", "harp", "oboe", "duduk", "ocarina", "trumpet", "tuba"
        };

        /// <summary>
        /// A fresh uniform value in [0, 1) on every read, so two uses in one expression differ.
        /// </summary>
        private static float R => (float)rnd.NextDouble();

        private static void Sound(string path, Vec3d at, float volume) =>
            capi.World.PlaySoundAt(new AssetLocation(path), at.X, at.Y, at.Z, null, true, 24f, volume);

        // случайный звук из списка
        private static string Pick((string name, int max)[] list)
        {
            var (name, max) = list[rnd.Next(list.Length)];
            // For example, ("wolf/howl", 7) yields "game:sounds/creature/wolf/howl" followed by a
            // number from 1 to 7.
            return "game:sounds/creature/" + name + (max > 0 ? (1 + rnd.Next(max)).ToString() : "");
        }

        // случайная точка в кольце dmin–dmax вокруг
        private static Vec3d Around(Vec3d me, double dmin, double dmax, double dy)
        {
            // The angle is uniform over a full circle and the distance is uniform between dmin and
            // dmax; dy only raises the point.
            double ang = rnd.NextDouble() * Math.PI * 2, dist = dmin + rnd.NextDouble() * (dmax - dmin);
            return me.AddCopy(Math.Cos(ang) * dist, dy, Math.Sin(ang) * dist);
        }

        // крик зверя: вдали или совсем рядом
        private static void AnimalCall(Vec3d me)
        {
            // 60% of calls are far: 16 to 30 blocks away, audible to 48, at volume 0.45 to 0.65.
            // The rest sound 1.5 to 4 blocks away, audible to 24, at volume 0.85 to 1.0, and every
            // call has a pitch from 0.9 to 1.1.
            bool far = rnd.NextDouble() < 0.6;
            Vec3d at = far ? Around(me, 16, 30, 1) : Around(me, 1.5, 4, 0.5);
            capi.World.PlaySoundAt(new AssetLocation(Pick(far ? FarCalls : NearCalls)),
                at.X, at.Y, at.Z, null, 0.9f + 0.2f * R, far ? 48 : 24,
                far ? 0.45f + 0.2f * R : 0.85f + 0.15f * R);
        }

        // мелодия: несколько нот одного инструмента из одной точки
        private static readonly List<(double at, string path, Vec3d pos, float pitch, float vol)> voice = new();
        /// <summary>
        /// Queues 4 to 9 notes from one instrument at one point 3 to 9 blocks away, 0.1 to 0.25 s
        /// apart. Each note's pitch is jittered by up to 0.125 around a shared base and floored at
        /// 0.5, and only the last note drifts, up by 0.15 in 30% of melodies and down by 0.12
        /// otherwise.
        /// </summary>
        private static void TraderVoice(Vec3d me, double now)
        {
            string instrument = TraderVoices[rnd.Next(TraderVoices.Length)];
            Vec3d at = Around(me, 3, 9, 1.5);
            float pitch = 0.85f + 0.3f * R, vol = 0.55f + 0.25f * R;
            bool trail = rnd.NextDouble() < 0.3;
            int notes = 4 + rnd.Next(6);
            double t = now;
            for (int i = 0; i < notes; i++)
            {
                float drift = i == notes - 1 ? (trail ? 0.15f : -0.12f) : 0f;
                voice.Add((t, "game:sounds/voice/" + instrument + "/" + (1 + rnd.Next(7)),
                    at, Math.Max(0.5f, pitch + (R - 0.5f) * 0.25f + drift), vol));
                t += 0.1 + rnd.NextDouble() * 0.15;
            }
        }

        private static float Fx(string k) => fxTree?.GetFloat(k) ?? 0f;

        private static void Tick(float dt)
        {
            try
            {
                var me = Me;
                var t = LHCore.ScreenFx.Target;
                // Without a player entity, only the overlay targets, HUD hiding and heart rate are
                // reset; the queues and timers keep their state.
                if (me == null) { Array.Clear(t, 0, t.Length); MorokHud.Hide = false; LHCore.ScreenFx.HeartBpm = 0; return; }
                // эффекты, присланные сервером
                fxTree = me.WatchedAttributes?.GetTreeAttribute(VervaFx.Key);
                // flash falls by 2.5 per second, so a full flash fades in 0.4 s; retchPulse falls
                // by 3 per second and fades in about 0.33 s.
                flash = Math.Max(0, flash - dt * 2.5f);

                retchPulse = Math.Max(0, retchPulse - dt * 3f);
                // All queued play times and effect start times are measured on this clock in
                // seconds.
                double now = capi.World.ElapsedMilliseconds / 1000.0;

                // отложенные ноты мелодии
                for (int i = voice.Count - 1; i >= 0; i--)
                {
                    // Walking the list backwards keeps RemoveAt from shifting entries that have
                    // not been checked yet.
                    var v = voice[i];
                    if (v.at > now) continue;
                    capi.World.PlaySoundAt(new AssetLocation(v.path), v.pos.X, v.pos.Y, v.pos.Z, null, v.pitch, 24f, v.vol);
                    voice.RemoveAt(i);
                }

                MorokHud.Hide = Fx("morok") > 0;

                // шаги за спиной
                for (int i = steps.Count - 1; i >= 0; i--)
                {
                    if (steps[i].at > now) continue;
                    Sound("game:sounds/walk/default" + (1 + rnd.Next(4)), steps[i].pos, 0.9f);
                    steps.RemoveAt(i);
                }

                float morok = Fx("morok");
                if (morok > 0)
                {
                    var me0 = new Vec3d(me.Pos.X, me.Pos.Y, me.Pos.Z);
                    var fwd = me.Pos.GetViewVector();
                    // A combined flash, shake and pain voice, about 0.22 times a second.
                    if (Chance(0.22f, dt)) { flash = 1f; capi.World.AddCameraShake(0.3f); HurtVoice(me, me0); }
                    if (Chance(0.12f, dt) && steps.Count == 0)
                    {
                        // The walk starts 2 to 5 blocks opposite the view direction and up to 1.5
                        // blocks to the side, using (fwd.Z, -fwd.X) as the sideways axis.
                        double back = 2 + rnd.NextDouble() * 3, side = (rnd.NextDouble() - 0.5) * 3;
                        var behind = me0.AddCopy(-fwd.X * back + fwd.Z * side,
                                                 0, -fwd.Z * back - fwd.X * side);
                        // 3 to 5 steps sound 0.45 s apart, each 0.5 blocks further along the view
                        // direction, so they come closer behind the player.
                        int gait = 3 + rnd.Next(3);
                        for (int i = 0; i < gait; i++)
                            steps.Add((now + 0.45 * i, behind.AddCopy(fwd.X * 0.5 * i, 0, fwd.Z * 0.5 * i), i));
                    }
                    if (Chance(0.09f, dt)) AnimalCall(me0);
                    // A melody starts only when the previous one has fully played.
                    if (Chance(0.035f, dt) && voice.Count == 0) TraderVoice(me0, now);
                    if (Chance(0.02f, dt))
                    {
                        double ang = rnd.NextDouble() * Math.PI * 2;
                        Sound("game:sounds/player/death" + (1 + rnd.Next(2)),
                            me0.AddCopy(Math.Cos(ang) * 14, 1, Math.Sin(ang) * 14), 0.35f);
                    }
                }

                float drowsy = Fx("drowsy");
                if (drowsy > 0.3f && Chance(0.1f, dt)) capi.World.AddCameraShake(0.06f);

                float retch = Fx("retch"), nod = Fx("nod");
                // The start time is taken on the rising edge, detected through lastRetch from the
                // previous tick.
                if (retch > 0 && lastRetch <= 0) retchStart = now;
                if (retch > 0)
                {
                    // Each wave fires on the single tick where the elapsed time crosses it. If
                    // retching began at 10.0 s and a tick at 10.47 s has dt 0.05, then 0.47 >=
                    // 0.45 and 0.42 < 0.45, so the 0.45 wave fires exactly once.
                    foreach (var w in RetchWaves)
                        if (now - retchStart >= w && now - retchStart - dt < w)
                        {
                            capi.World.AddCameraShake(0.35f);
                            retchPulse = 1f;
                        }
                }
                // Nodding shakes the camera only on its rising edge.
                if (nod > 0 && lastNod <= 0) capi.World.AddCameraShake(0.15f);
                lastRetch = retch;
                lastNod = nod;

                float blind = Fx("blind");
                Blind(blind, Fx("blindRange"));

                float tremor = Fx("tremor"), fever = Fx("fever");
                // Fever is compared against the exact values 1 and 2, each with its own shake rate
                // and strength.
                if (tremor > 0 && Chance(2f, dt)) capi.World.AddCameraShake(0.1f + 0.14f * R);
                if (fever == 1 && Chance(2f, dt)) capi.World.AddCameraShake(0.12f + 0.1f * R);
                if (fever == 2 && Chance(0.6f, dt)) capi.World.AddCameraShake(0.05f);

                // анимации игроков опрашиваются раз в 0.2 с
                playersAcc += dt;
                // The accumulator resets to zero instead of subtracting the interval, so any
                // leftover time past 0.2 s is dropped.
                bool poll = playersAcc >= PlayersEvery;
                if (poll) playersAcc = 0f;
                foreach (var p in capi.World.AllOnlinePlayers)
                {
                    var em = p?.Entity?.AnimManager;
                    // On ticks without a poll, each player is skipped entirely, including the gasp
                    // timing below.
                    if (em == null || !poll) continue;
                    bool r = VervaFx.Get(p.Entity, "retch") > 0;
                    // VervaAnims.Ensure runs before the first StartAnimation on that entity.
                    if (r && retching.Add(p.Entity.EntityId))
                    {
                        VervaAnims.Ensure(p.Entity);
                        em.StartAnimation("lhretch");
                    }
                    else if (!r && retching.Remove(p.Entity.EntityId)) em.StopAnimation("lhretch");
                    long id = p.Entity.EntityId;
                    bool c = VervaFx.Get(p.Entity, "choke") > 0 || VervaFx.Get(p.Entity, "throttle") > 0;
                    if (c && choking.Add(id))
                    {
                        VervaAnims.Ensure(p.Entity);
                        em.StartAnimation("lhchoke");
                        // The first gasp comes 0.3 s after choking begins.
                        nextGasp[id] = now + 0.3;
                    }
                    else if (!c && choking.Remove(id))
                    {
                        em.StopAnimation("lhchoke");
                        nextGasp.Remove(id);
                    }
                    // анимацию держим только пока держится сам эффект
                    if (!r && !retching.Contains(id) && em.IsAnimationActive("lhretch")) em.StopAnimation("lhretch");
                    if (!c && !choking.Contains(id) && em.IsAnimationActive("lhchoke")) em.StopAnimation("lhchoke");
                    // хрип звучит у груди задыхающегося
                    if (c && nextGasp.TryGetValue(id, out double gs) && now >= gs)
                    {
                        nextGasp[id] = now + 1.0 + rnd.NextDouble() * 0.7;
                        Sound("alvolor:sounds/choke" + (1 + rnd.Next(3)),
                            p.Entity.Pos.XYZ.Add(0, 1.5, 0), 0.9f);
                        if (ReferenceEquals(p.Entity, me)) capi.World.AddCameraShake(0.18f);
                    }
                }

                float choke = Fx("choke");
                // chokeStart drives the ten-second ramp written to slot 11.
                if (choke > 0 && lastChoke <= 0) chokeStart = now;
                if (choke > 0 && Chance(1.5f, dt)) capi.World.AddCameraShake(0.05f);
                lastChoke = choke;

                // пульс отдаётся в ScreenFx
                float throttle = Fx("throttle");
                // The rate rises from 85 to 190 as throttle goes 0 to 0.7, then falls; for example
                // 0.35 gives 137.5, 0.85 gives 107.5, and 1.0 gives 25, which is floored to 28.
                LHCore.ScreenFx.HeartBpm = throttle <= 0 ? 0 :
                    throttle < 0.7f ? 85f + 105f * (throttle / 0.7f) :
                    Math.Max(28f, 190f - 165f * ((throttle - 0.7f) / 0.3f));
                if (throttle > 0)
                {
                    // на каждый удар — звук сердца и толчок камеры
                    int beat = (int)Math.Floor(LHCore.ScreenFx.HeartPhase);
                    // Each change in the integer part of ScreenFx.HeartPhase counts as one beat,
                    // giving one heartbeat sound and a shake that grows with throttle.
                    if (lastBeat == int.MinValue) lastBeat = beat;
                    if (beat != lastBeat)
                    {
                        lastBeat = beat;
                        Sound("alvolor:sounds/heartbeat", me.Pos.XYZ.Add(0, 1.4, 0), Math.Min(1f, 0.55f + 0.45f * throttle));
                        capi.World.AddCameraShake(0.04f + 0.22f * throttle);
                    }
                    // пульс пропадает — мир на миг гаснет
                    if (blackLeft <= 0 && Chance(0.12f + 1.4f * throttle * throttle, dt))
                        blackLeft = 0.1f + 0.35f * throttle * R;
                }
                else lastBeat = int.MinValue;
                // Counts the blackout down toward zero; slot 24 stays on while time remains.
                blackLeft = Math.Max(0, blackLeft - dt);

                t[0] = Math.Min(1f, drowsy);
                t[12] = nod > 0 ? 1 : 0;
                t[1] = morok > 0 ? 1 : 0;
                t[2] = flash;
                t[3] = Math.Min(1f, blind);
                t[4] = retch > 0 ? 1 : 0;
                t[5] = retchPulse;
                t[6] = tremor > 0 ? 1 : 0;
                t[7] = fever == 1 ? 1 : 0;
                t[8] = fever == 2 ? 1 : 0;
                t[9] = Fx("bloodrot") > 0 ? 1 : 0;
                t[10] = choke > 0 ? 1 : 0;
                // Ramps from 0 to 1 over the first ten seconds of choking.
                t[11] = choke > 0 ? (float)Math.Min(1, (now - chokeStart) / 10.0) : 0f;
                // Poisoning is read from the watched attributes themselves, not from the effect
                // tree.
                t[15] = me.WatchedAttributes.GetFloat(VervaDoTFx.PoisonKey, 0) > 0 ? 1 : 0;
                t[20] = Math.Min(1f, Fx("owl"));
                t[21] = Fx("clot") > 0 ? 1 : 0;
                t[22] = throttle > 0 ? 1 : 0;
                t[23] = Math.Min(1f, throttle);
                t[24] = blackLeft > 0 ? 1 : 0;
            }
            catch (Exception e)
            {
                // Only the first exception is logged; Init clears the flag.
                if (!fxWarned) { fxWarned = true; capi?.Logger.Warning("[alvolor] экранные эффекты: {0}", e); }
            }
        }

        private static double chokeStart = 0, retchStart = 0;
        private static float lastChoke = 0f, blackLeft = 0f, lastRetch = 0f, lastNod = 0f;
        private static float flash = 0f, retchPulse = 0f, playersAcc = 0f;
        private static bool fogOn = false, fxWarned = false;
        /// <summary>
        /// These three cache the reflection lookup for the talkUtil instance last seen by
        /// HurtVoice.
        /// </summary>
        private static object talkUtil = null;
        private static MethodInfo talkMethod = null;
        private static object[] hurtArgs = null;

        /// <summary>
        /// Seconds after retching starts at which a shake and a pulse fire.
        /// </summary>
        private static readonly double[] RetchWaves = { 0.45, 0.95, 1.42 };

        /// <summary>
        /// Finds a field or property named talkUtil on the entity. Whenever that instance differs
        /// from the cached one, it rescans for a single-parameter enum method named Talk and
        /// collects whichever of Hurt and Hurt2 exist. If any are found, it invokes one at random
        /// and returns; otherwise it plays hurt1 to hurt4 1.5 blocks above the given point.
        /// </summary>
        private static void HurtVoice(EntityPlayer e, Vec3d me)
        {
            // реплику боли играет talkUtil игрока, если он есть
            try
            {
                object tu = e.GetType().GetField("talkUtil", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(e)
                    ?? e.GetType().GetProperty("talkUtil", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(e);
                if (tu != null)
                {
                    if (!ReferenceEquals(tu, talkUtil))
                    {
                        // метод Talk и значения перечисления вида реплики ищутся на месте, без привязки к версии
                        talkUtil = tu; talkMethod = null; hurtArgs = null;
                        foreach (var m in tu.GetType().GetMethods())
                        {
                            var pars = m.GetParameters();
                            // The first matching method wins and ends the scan.
                            if (m.Name != "Talk" || pars.Length != 1 || !pars[0].ParameterType.IsEnum) continue;
                            talkMethod = m;
                            var names = Enum.GetNames(pars[0].ParameterType);
                            var list = new List<object>();
                            foreach (var n in new[] { "Hurt", "Hurt2" })
                                if (Array.IndexOf(names, n) >= 0) list.Add(Enum.Parse(pars[0].ParameterType, n));
                            hurtArgs = list.ToArray();
                            break;
                        }
                    }
                    // An empty hurtArgs falls through to the plain hurt sound.
                    if (talkMethod != null && hurtArgs != null && hurtArgs.Length > 0)
                    { talkMethod.Invoke(tu, new[] { hurtArgs[rnd.Next(hurtArgs.Length)] }); return; }
                }
            }
            catch (Exception) { talkMethod = null; }      // сбой Talk — резервный звук
            // ни одной подходящей реплики — обычный звук боли
            Sound("game:sounds/player/hurt" + (1 + rnd.Next(4)), me.AddCopy(0, 1.5, 0), 0.6f);
        }
    }
}
