/*
 * Runs a timed arrow-key minigame in which a player holding a soaked rag in the left hand and a
 * melee blade in the right coats the blade with the rag's poison. A client hotkey sends a start
 * message. The server builds a random seven-arrow sequence and keeps it in a per-player Attempt
 * keyed by player UID, then replies with a state message after each accepted press. Each arrow
 * press goes to the server, which either advances the step or counts a mistake, while a 100 ms
 * tick ends attempts whose items changed or whose five seconds ran out. The client keeps the last
 * state and the time it arrived to draw a countdown panel, and shows a hint panel whenever coating
 * is possible.
 */
using System;
using System.Collections.Generic;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace AlvoLor;

public class AlvoLorRagSystem : ModSystem
{
    /// <summary>
    /// The key for this hotkey code is chosen from Candidates after the world loads.
    /// </summary>
    public const string HotKey = "alvolorcoat";
    const string Channel = "alvolorrag";
    /// <summary>
    /// The attempt fails on the MaxMistakes-th wrong press, so with 3 the player can afford two.
    /// </summary>
    public const int Seconds = 5, SeqLen = 7, MaxMistakes = 3;

    // Шанс порезаться при неверном нажатии (один раз за попытку).
    public const float CutChance = 0.30f;

    /// <summary>Нажатия, пришедшие чаще этого интервала (мс), отбрасываются.</summary>
    public const int MinPressMs = 450;

    ICoreServerAPI sapi;
    ICoreClientAPI capi;
    /// <summary>
    /// Holds the last active server state, or null when no attempt runs; TryStart, OnKeyDown and
    /// both panels rely on that null.
    /// </summary>
    RagStateMsg cli;
    /// <summary>
    /// Client time when cli arrived, used to keep counting MsLeft down locally between packets.
    /// </summary>
    long cliAt;
    /// <summary>
    /// Number of Panel builds left to draw the current tile in the error look; it is set to 12 on a
    /// wrong local press.
    /// </summary>
    int flash;
    /// <summary>
    /// Server-side only, and at most one entry per player because Begin refuses a second attempt.
    /// </summary>
    readonly Dictionary<string, Attempt> attempts = new();

    /// <summary>
    /// Step is the index of the next expected arrow, Start and LastPress are world elapsed
    /// milliseconds, the two ids snapshot the held item types to detect swaps, and Cut limits
    /// self-cutting to once per attempt.
    /// </summary>
    class Attempt
    {
        public string Verva; public int[] Seq; public int Step, Mistakes;
        public long Start;
        public long LastPress;
        public bool Cut;
        public int RagId, BladeId;
    }

    /// <summary>
    /// Indexed by direction codes 0 up, 1 right, 2 down, 3 left, the same codes OnKeyDown sends.
    /// </summary>
    static readonly string[] Arrows = { "↑", "→", "↓", "←" };

    /// <summary>Запасные клавиши в порядке предпочтения.</summary>
    static readonly GlKeys[] Candidates =
        { GlKeys.K, GlKeys.O, GlKeys.I, GlKeys.P, GlKeys.Y, GlKeys.N, GlKeys.B, GlKeys.Z, GlKeys.X, GlKeys.L };

    public override void Start(ICoreAPI api)
    {
        api.RegisterItemClass("AlvoLor.Rag", typeof(ItemVervaRag));
        api.Network
            .RegisterChannel(Channel)
            .RegisterMessageType<RagCoatMsg>()
            .RegisterMessageType<RagStateMsg>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.GetChannel(Channel).SetMessageHandler<RagCoatMsg>(OnMsg);
        // At a 100 ms interval, a timeout or a swapped item is noticed within about a tenth of a
        // second.
        api.Event.RegisterGameTickListener(LHCore.LHTicks.W("ItemVervaRag:133 Tick", Tick), 100);
        // No packet is sent on disconnect, because the player is already gone.
        api.Event.PlayerDisconnect += p => attempts.Remove(p.PlayerUID);
    }

    /// <summary>
    /// Looks the key up in the alvolor domain in the player's language, and falls back to the
    /// current locale when the player is null.
    /// </summary>
    static string L(IServerPlayer p, string key, params object[] args) =>
        Lang.GetL(p?.LanguageCode ?? Lang.CurrentLocale, "alvolor:" + key, args);

    static ItemStack Blade(IPlayer p)
    {
        var st = p?.Entity?.RightHandItemSlot?.Itemstack;
        return st != null && ItemVervaVial.IsMelee(st) ? st : null;
    }

    static ItemStack Rag(IPlayer p)
    {
        var st = p?.Entity?.LeftHandItemSlot?.Itemstack;
        return st?.Collectible is ItemVervaRag ? st : null;
    }

    /// <summary>
    /// Kind 0 starts an attempt, and any other kind is treated as a press, which is ignored unless
    /// an attempt exists; exceptions are logged instead of escaping the handler.
    /// </summary>
    void OnMsg(IServerPlayer p, RagCoatMsg msg)
    {
        try
        {
            if (msg.Kind == 0) { Begin(p); return; }
            if (!attempts.TryGetValue(p.PlayerUID, out var a)) return;
            Press(p, a, msg.Dir);
        }
        catch (Exception e) { sapi.Logger.Error("[alvolor] тряпица: {0}", e); }
    }

    void Begin(IServerPlayer p)
    {
        // A repeated start request while an attempt runs is ignored without any notice.
        if (attempts.ContainsKey(p.PlayerUID)) return;
        var e = p.Entity;
        if (e == null || !e.Alive || LHKeys.IsBound(e) || LHKeys.IsKnockedOut(e)) return;
        var rag = Rag(p);
        if (rag == null) { LHCore.Ui.LHNotice.SendText(p, "alvolor", L(p, "err-rag-none")); return; }
        var verva = ItemVervaRag.SoakOf(rag, sapi.World);
        if (verva == null) { LHCore.Ui.LHNotice.SendText(p, "alvolor", L(p, "err-rag-dry")); return; }
        var blade = Blade(p);
        if (blade == null) { LHCore.Ui.LHNotice.SendText(p, "alvolor", L(p, "err-rag-noblade")); return; }
        var def = AlvoLorSystem.Get(verva);
        if (def == null || !def.Has("weapon")) { LHCore.Ui.LHNotice.SendText(p, "alvolor", L(p, "err-nouse-weapon")); return; }
        var rnd = sapi.World.Rand;
        int[] seq = new int[SeqLen];
        // Повтор стрелки подряд с вероятностью 0.6 заменяется другой.
        for (int i = 0; i < seq.Length; i++)
        {
            // Example: if the previous arrow was 2 and 2 comes up again, then with probability 0.6
            // it becomes (2+1+r)%4 with r from 0 to 2, giving 3, 0 or 1, never 2; so repeats
            // survive 40% of the time.
            seq[i] = rnd.Next(4);
            if (i > 0 && seq[i] == seq[i - 1] && rnd.NextDouble() < 0.6)
                seq[i] = (seq[i] + 1 + rnd.Next(3)) % 4;
        }
        // Start feeds both the countdown in Send and the timeout in Tick.
        var a = new Attempt { Verva = verva, Seq = seq, Start = sapi.World.ElapsedMilliseconds, RagId = rag.Collectible.Id, BladeId = blade.Collectible.Id };
        attempts[p.PlayerUID] = a;
        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/water-pour"), e, null, true, 8f, 0.25f);
        VervaAnims.Ensure(e);
        e.AnimManager?.StartAnimation("lhcoat");
        // The first state, with Step 0, is what makes the client open its panel.
        Send(p, a);
    }

    void Press(IServerPlayer p, Attempt a, int dir)
    {
        // An out-of-range direction is dropped without counting a mistake.
        if (dir < 0 || dir > 3) return;
        if (!StillHolding(p, a)) { End(p, "coat-cancel"); return; }
        // Слишком частые нажатия отбрасываются.
        long now = sapi.World.ElapsedMilliseconds;
        // A press dropped here neither counts as a mistake nor updates LastPress. Example: presses
        // at 1000 and 1300 ms give a gap of 300 ms, below 450, so the second press is discarded
        // and the next one must come after 1450 ms.
        if (now - a.LastPress < MinPressMs) return;
        a.LastPress = now;
        if (dir == a.Seq[a.Step])
        {
            a.Step++;
            // On the last arrow Succeed ends the attempt, so no further state is sent.
            if (a.Step >= a.Seq.Length) { Succeed(p, a); return; }
            Send(p, a);
            return;
        }
        // Ошибка.
        a.Mistakes++;
        // Once Cut is set, every later mistake takes the else branch, so only the cutting mistake
        // omits the remaining-count notice.
        if (!a.Cut && sapi.World.Rand.NextDouble() < CutChance)
        {
            a.Cut = true;
            LHCore.Ui.LHNotice.SendText(p, "alvolor", L(p, "coat-cut"));
            // Порез: яд действует на самого игрока, как от смазанного оружия.
            VervaEffects.Apply(sapi, p.Entity, p.Entity, a.Verva, "weapon", 1f);
        }
        else LHCore.Ui.LHNotice.SendText(p, "alvolor", L(p, "coat-miss", MaxMistakes - a.Mistakes));
        // Example: the third mistake gives Mistakes = 3 >= 3, so the attempt fails right after a
        // miss notice showing 0 left.
        if (a.Mistakes >= MaxMistakes)
        {
            End(p, "coat-fail-slip");
            return;
        }
        Send(p, a);
    }

    /// <summary>
    /// The ids compare item types rather than stacks, so an identical rag or blade put back in hand
    /// still passes, but a rag whose soak changed does not.
    /// </summary>
    bool StillHolding(IServerPlayer p, Attempt a)
    {
        var e = p.Entity;
        var rag = Rag(p);
        var blade = Blade(p);
        return e != null && e.Alive && !LHKeys.IsKnockedOut(e)
            && !LHKeys.IsBound(e)
            && rag != null && blade != null
            && rag.Collectible.Id == a.RagId
            && blade.Collectible.Id == a.BladeId
            && ItemVervaRag.SoakOf(rag, sapi.World) == a.Verva;
    }

    void Succeed(IServerPlayer p, Attempt a)
    {
        // The definition and the blade are checked again here, so success can still end as a
        // cancel.
        var def = AlvoLorSystem.Get(a.Verva);
        var blade = Blade(p);
        var ragSlot = p.Entity.LeftHandItemSlot;
        if (def == null || blade == null || ragSlot?.Itemstack == null) { End(p, "coat-cancel"); return; }
        // Coating lasts until the current total in-game hours plus CoatHours, for def.Hits hits.
        VervaStamp.Coat(blade, a.Verva,
            sapi.World.Calendar.TotalHours + def.CoatHours, def.Hits);
        p.Entity.RightHandItemSlot.MarkDirty();
        // Only one rag is used up, even from a larger stack.
        ragSlot.TakeOut(1);
        ragSlot.MarkDirty();
        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/water-pour"), p.Entity, null, true, 8f, 0.5f);
        p.SendMessage(GlobalConstants.GeneralChatGroup,
            L(p, "coat-ok", def.Name(p.LanguageCode), Math.Round(def.CoatHours), def.Hits),
            EnumChatType.Notification);
        // A null reason sends no notice, since the chat message above already reports success.
        End(p, null);
    }

    /// <summary>
    /// Every exit path comes through here, and the inactive packet makes the client clear cli and
    /// stop its animation.
    /// </summary>
    void End(IServerPlayer p, string why)
    {
        attempts.Remove(p.PlayerUID);
        p.Entity?.AnimManager?.StopAnimation("lhcoat");
        if (why != null) LHCore.Ui.LHNotice.SendText(p, "alvolor", L(p, why));
        sapi.Network.GetChannel(Channel)
            .SendPacket(new RagStateMsg { Active = false }, p);
    }

    void Send(IServerPlayer p, Attempt a)
    {
        // Example: Start 10000, now 12000 gives 5000 - 2000 = 3000 ms left, clamped at 0 once the
        // time is over.
        long left = Seconds * 1000 - (sapi.World.ElapsedMilliseconds - a.Start);
        sapi.Network.GetChannel(Channel).SendPacket(new RagStateMsg
        {
            Active = true,
            Next = a.Step < a.Seq.Length ? a.Seq[a.Step] : 0,
            Total = a.Seq.Length,
            Step = a.Step,
            MsLeft = (int)Math.Max(0, left),
            Mistakes = a.Mistakes,
            MsTotal = Seconds * 1000
        }, p);
    }

    void Tick(float dt)
    {
        if (attempts.Count == 0) return;
        // The keys are copied first because End removes entries during the loop.
        foreach (string uid in new List<string>(attempts.Keys))
        {
            // If no server player is found for the UID, the entry is dropped without a packet.
            if (sapi.World.PlayerByUid(uid) is not IServerPlayer p) { attempts.Remove(uid); continue; }
            var a = attempts[uid];
            if (!StillHolding(p, a)) { End(p, "coat-cancel"); continue; }
            // The timeout needs strictly more than 5000 ms since Start.
            if (sapi.World.ElapsedMilliseconds - a.Start > Seconds * 1000) End(p, "coat-fail-time");
        }
    }

    // Клиент.

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // Клавиша выбирается из свободных после загрузки мира.
        api.Input.RegisterHotKey(HotKey, Lang.Get("alvolor:hotkey-coat"), Candidates[0], HotkeyType.GUIOrOtherControls);
        api.Event.LevelFinalize += PickFreeKey;
        api.Input.SetHotKeyHandler(HotKey, _ => { TryStart(); return true; });
        api.Network.GetChannel(Channel).SetMessageHandler<RagStateMsg>(m =>
        {
            // Comparing the old presence of cli with m.Active starts the animation only on the
            // first active packet and stops it only on the closing one.
            bool was = cli != null;
            cli = m.Active ? m : null;
            cliAt = api.World.ElapsedMilliseconds;
            // Анимация смазки включается и выключается при смене состояния.
            var eP = api.World.Player?.Entity;
            if (eP?.AnimManager != null && was != m.Active)
            {
                if (m.Active) { VervaAnims.Ensure(eP); eP.AnimManager.StartAnimation("lhcoat"); }
                else eP.AnimManager.StopAnimation("lhcoat");
            }
        });
        api.Event.KeyDown += OnKeyDown;
        LHCore.LHOverlay.Init(api);
        // Both builders return null when they have nothing to show.
        LhHud.Add(api, Panel, 15d);
        LhHud.Add(api, ReadyPanel, 14d);
    }

    void PickFreeKey()
    {
        try
        {
            // Taken counts a key as busy only when another hotkey maps it with no Ctrl, Alt or
            // Shift.
            var mine = capi.Input.GetHotKeyByCode(HotKey);
            bool Taken(GlKeys k)
            {
                foreach (var hk in capi.Input.HotKeys.Values)
                {
                    if (hk == null || ReferenceEquals(hk, mine)) continue;
                    var kc = hk.CurrentMapping;
                    if (kc != null && kc.KeyCode == (int)k && !kc.Ctrl && !kc.Alt && !kc.Shift) return true;
                }
                return false;
            }
            var cur = mine?.CurrentMapping;
            // Клавишу, переназначенную игроком, не трогаем.
            if (cur == null || cur.KeyCode != (int)Candidates[0] || cur.Ctrl || cur.Alt || cur.Shift) return;
            // Example: if K is taken and O is free, the mapping moves to O; if K itself is free,
            // the mapping stays and is only logged.
            foreach (var k in Candidates)
            {
                if (Taken(k)) continue;
                if (k != Candidates[0]) mine.CurrentMapping = new KeyCombination { KeyCode = (int)k };
                capi.Logger.Notification("[alvolor] смазка тряпицей: клавиша {0}", k);
                return;
            }
            // With every candidate taken, the mapping is left on the first candidate.
            capi.Logger.Warning("[alvolor] смазка тряпицей: все запасные клавиши заняты, оставлена {0}", Candidates[0]);
        }
        catch (Exception e) { capi.Logger.Warning("[alvolor] выбор клавиши смазки: {0}", e.Message); }
    }

    void TryStart()
    {
        var p = capi.World?.Player;
        // The client checks only the rag and that no attempt is running; the server does the full
        // checks in Begin.
        if (p?.Entity == null || cli != null) return;
        if (Rag(p) == null) return;
        capi.Network.GetChannel(Channel).SendPacket(new RagCoatMsg { Kind = 0 });
    }

    void OnKeyDown(KeyEvent e)
    {
        // Arrows are captured only during an attempt and only while the mouse is grabbed.
        if (cli == null || !capi.Input.MouseGrabbed) return;
        int dir = e.KeyCode == (int)GlKeys.Up ? 0 : e.KeyCode == (int)GlKeys.Right ? 1
            : e.KeyCode == (int)GlKeys.Down ? 2 : e.KeyCode == (int)GlKeys.Left ? 3 : -1;
        if (dir < 0) return;
        e.Handled = true;
        // The flash is predicted locally from cli.Next before the server answers, but the server
        // still decides whether the press counts.
        if (cli.Next != dir) flash = 12;
        capi.Network.GetChannel(Channel).SendPacket(new RagCoatMsg { Kind = 1, Dir = dir });
    }

    /// <summary>Подсказка с клавишей смазки, пока последовательность не начата, в руках тряпица с ядом
    /// для оружия и клинок ещё не смазан.</summary>
    Widget ReadyPanel()
    {
        // Hidden while an attempt is running.
        if (cli != null && cli.Total > 0) return null;
        var p = capi?.World?.Player;
        if (p == null) return null;
        var rag = Rag(p);
        var blade = Blade(p);
        if (rag == null || blade == null) return null;
        double now = capi.World.Calendar.TotalHours;
        foreach (var (v, t) in VervaStamp.Entries(blade))
            if (t.GetDouble("until") > now) return null; // уже смазано — панель не нужна
        var verva = ItemVervaRag.SoakOf(rag, capi.World);
        var def = verva == null ? null : AlvoLorSystem.Get(verva);
        if (def == null || !def.Has("weapon")) return null;
        // Shows "?" when the hotkey has no mapping.
        string key = capi.Input.GetHotKeyByCode(HotKey)?.CurrentMapping?.ToString() ?? "?";
        return HudPanel.Corner(HudPanel.Frame(W.Row(10f,
            new Surface(Looks.Key("plate-rest"),
                new Padding(EdgeInsets.Symmetric(2f, 8f), new Text(key, T.Plate(15f, Pal.Parchment))), height: 26f),
            W.Txt(Lang.Get("alvolor:rag-ready-hud", def.Name()), T.OneLine(T.Body(15f, Pal.Parchment))))));
    }

    Widget Panel()
    {
        var s = cli;
        if (s == null || s.Total <= 0) return null;
        // Example: MsLeft 3000 arrived at 20000 ms, and at 20500 the panel shows 2500.
        int left = (int)Math.Max(0L, s.MsLeft - (capi.World.ElapsedMilliseconds - cliAt));
        int shown = Math.Min(s.Total, SeqLen);
        var row = new List<Widget>();
        for (int i = 0; i < shown; i++)
        {
            bool cur = i == s.Step;
            bool done = i < s.Step;
            // The current tile uses the error look while flash counts down, finished tiles look
            // pressed, and later tiles stay blank at rest.
            string look = cur ? (flash > 0 ? "plate-off" : "plate-lit")
                : done ? "plate-press" : "plate-rest";
            var col = cur ? (flash > 0 ? Pal.Danger : Pal.OnAccent)
                : done ? Pal.Muted : Pal.ParchmentDim;
            var tile = new Surface(Looks.Key(look),
                new Center(new Text(cur ? Arrows[Math.Clamp(s.Next, 0, 3)] : done ? "·" : "",
                    T.Plate(cur ? 22f : 17f, col))), width: cur ? 50f : 42f, height: cur ? 44f : 36f);
            row.Add(tile);
        }
        // Decremented once per build, so a wrong press shows the error look for twelve builds.
        if (flash > 0) flash--;
        // Example: 2500 of 5000 ms gives 0.5, a half-full bar with a colour halfway between Danger
        // and Good.
        float frac = s.MsTotal <= 0 ? 0f : Math.Min(1f, left / (float)s.MsTotal);
        // The mistake line is muted at 0 mistakes, brass at 1, and Danger from 2 on.
        return HudPanel.Action(W.ColC(8f,
            HudPanel.Line(Lang.Get("alvolor:coat-hud-title"), HudPanel.Title(), 420),
            HudPanel.Line(Lang.Get("alvolor:coat-hud-note"), HudPanel.Note(Pal.Muted), 420),
            new Row(6f, children: row),
            new Tube(frac, Pal.Mix(Pal.Danger, Pal.Good, frac), 420),
            HudPanel.Line(Lang.Get("alvolor:coat-mistakes", s.Mistakes, MaxMistakes),
                T.Centered(T.Body(14f, s.Mistakes == 0 ? Pal.Muted : s.Mistakes >= 2 ? Pal.Danger : Pal.Brass)), 420)));
    }
}
