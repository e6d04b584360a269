// The host's part: starts the stand-in game with the mod on a server and a client side, then carries out
// a player's typed commands, one a line, and prints what the player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;

public static class Program
{
    /// <summary>
    /// Reads standard input until ReadLine returns null, so piped input runs to its end. The using
    /// declaration disposes the session, and with it the game, once the loop exits.
    /// </summary>
    public static void Main()
    {
        using var s = new Session(Console.WriteLine);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines and lines whose first non-space character is # are skipped without being
            // echoed, so command scripts can carry their own comments.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            // Each command is echoed with "> " before it runs, so every block of output follows
            // the command that caused it.
            Console.WriteLine("> " + line.Trim());
            s.Run(line);
        }
    }
}

/// <summary>A started game with one player at 0,1,0 on solid ground, driven by command lines.</summary>
public class Session : IDisposable
{
    public readonly StandInGame Game;
    /// <summary>
    /// Receives every line the session prints; Main passes Console.WriteLine.
    /// </summary>
    readonly Action<string> print;
    /// <summary>
    /// The hold bar's zone and caption as last printed, so WatchHoldBar prints only when one of
    /// them changes.
    /// </summary>
    string lastCaption, lastZone;
    /// <summary>
    /// Game time in milliseconds when the latest use command began; hold bar lines report seconds
    /// since then.
    /// </summary>
    long useStart;

    public Session(Action<string> print)
    {
        this.print = print;
        var root = FindRoot();
        // Types are loaded from the mod's assembly and the StandInGame assembly. Assets come from
        // the project root's assets folder and from stubs/assets.
        Game = new StandInGame(new[] { typeof(AlvoLor.AlvoLorSystem).Assembly, typeof(StandInGame).Assembly },
            new[] { Path.Combine(root, "assets"), Path.Combine(root, "stubs", "assets") });
        // Game log lines pass through Shown before printing, so ordinary server and client log
        // noise is dropped.
        Game.Sink = l => { if (Shown(l)) print(l); };
        // WatchHoldBar runs on every Ticked event, so hold bar changes during use, tick or hours
        // commands are printed as they happen.
        Game.Ticked += WatchHoldBar;
        Game.Start();
        // 0.5, 1, 0.5 is the centre of block 0,1,0.
        Game.Join("Player", 0.5, 1, 0.5);
        Game.Tick(); // the world runs a moment before the first command: its clock is not at zero while the player acts
    }

    /// <summary>Chat, notices, drops and deaths; of the log, the mod's lines and every warning or error.</summary>
    static bool Shown(string l) => !(l.StartsWith("[Server ") || l.StartsWith("[Client "))
        || l.Contains("[alvolor]") || l.Contains(" Warning]") || l.Contains(" Error]");

    /// <summary>
    /// Searches upward from the current directory first, then from the application base directory,
    /// and returns the first folder that holds AlvoLor.csproj. If neither chain finds it, the
    /// exception aborts the Session constructor.
    /// </summary>
    static string FindRoot()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "AlvoLor.csproj"))) return d.FullName;
        throw new DirectoryNotFoundException("project root (AlvoLor.csproj) not found");
    }

    void WatchHoldBar()
    {
        // A zone is shown only while Hold is above zero and HoldZone has exactly two entries; for
        // example [0.3, 0.55] becomes "0.30-0.55".
        string zone = LHOverlay.Hold > 0 && LHOverlay.HoldZone is { Length: 2 } z ? $"{z[0]:0.00}-{z[1]:0.00}" : null;
        string cap = LHOverlay.Hold > 0 ? LHOverlay.HoldCaption : null;
        // When both values turn null, the bar has gone away: the state is updated without
        // printing, so the next appearance is reported again.
        if (zone != lastZone || cap != lastCaption)
        {
            // The time is counted from useStart, for example 1250 ms elapsed prints 1.25s.
            if (zone != null || cap != null) print($"[hold bar] {(Game.ElapsedMilliseconds - useStart) / 1000.0:0.00}s zone {zone ?? "-"} {cap}");
            lastZone = zone;
            lastCaption = cap;
        }
    }

    ServerSide Server => Game.Server;
    ClientSide Client => Game.Client;
    /// <summary>
    /// Commands that change inventories act on the server's copy of the own player, then call
    /// Game.Sync so the client sees the change.
    /// </summary>
    GamePlayer Me => Server.PlayerNamed(Game.OwnPlayerUid);

    /// <summary>
    /// A code without a colon gets the alvolor domain, so "herb-x" means alvolor:herb-x while
    /// "game:stick" stays as written.
    /// </summary>
    static AssetLocation Code(string s) => s.Contains(':') ? new AssetLocation(s) : new AssetLocation("alvolor", s);
    /// <summary>
    /// Invariant culture makes "1.5" parse the same whatever the system locale.
    /// </summary>
    static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Items are looked up before blocks. An unknown code prints a message and returns null, which
    /// leaves the target slot empty. A missing count means one.
    /// </summary>
    ItemStack NewStack(string code, string count)
    {
        var loc = Code(code);
        CollectibleObject c = (CollectibleObject)Server.World.GetItem(loc) ?? Server.World.GetBlock(loc);
        if (c == null) { print("unknown code " + loc); return null; }
        return new ItemStack(c, count == null ? 1 : I(count));
    }

    public void Run(string line)
    {
        // RemoveEmptyEntries keeps repeated spaces from creating empty arguments. Arg gives null
        // past the end and is used for optional arguments. A missing required argument read as
        // a[i] throws, and the catch below prints that as an error.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < a.Length ? a[i] : null;
        string Rest(int i) => string.Join(' ', a.Skip(i));
        // Any exception from a command, whether a bad number, a missing argument or a failing game
        // call, is printed as "error: …", and the session goes on to the next line.
        try
        {
            switch (a[0])
            {
                // give with no code clears the active hotbar slot.
                case "give": Give(Me.Inventory.ActiveHotbarSlot, Arg(1), Arg(2)); break;
                case "left": Give(Me.Inventory.LeftHandSlot, Arg(1), Arg(2)); break;
                case "swap": Swap(Me.Inventory.ActiveHotbarSlot, Me.Inventory.LeftHandSlot); break;
                case "place":
                    var b = Server.World.GetBlock(Code(a[1]));
                    if (b == null) { print("unknown block " + a[1]); break; }
                    Server.Blocks.SetBlock(b.Id, new BlockPos(I(a[2]), I(a[3]), I(a[4])));
                    break;
                case "put":
                    // put takes x y z, a slot index, a code and an optional count, and writes into
                    // the server's container. MarkDirty(true) on the block entity marks it for
                    // sending to clients and redrawing.
                    var be = Server.Blocks.GetBlockEntity(new BlockPos(I(a[1]), I(a[2]), I(a[3]))) as BlockEntityContainer;
                    if (be == null) { print("no container there"); break; }
                    be.Inventory[I(a[4])].Itemstack = NewStack(a[5], Arg(6));
                    be.Inventory[I(a[4])].MarkDirty();
                    be.MarkDirty(true);
                    break;
                case "slot":
                    // slot reads the client's copy of the container and clicks that slot as the
                    // own player would in the UI.
                    var inv = (Client.Blocks.GetBlockEntity(new BlockPos(I(a[1]), I(a[2]), I(a[3]))) as BlockEntityContainer)?.Inventory;
                    if (inv?[I(a[4])] == null) { print("no such slot"); break; }
                    ClientSide.ClickSlot(Client, inv[I(a[4])]);
                    break;
                case "spawn":
                    // Bare entity names get the game domain, unlike Code, whose default is
                    // alvolor.
                    var e = Game.Spawn(Code(a[1].Contains(':') ? a[1] : "game:" + a[1]), D(a[2]), D(a[3]), D(a[4]));
                    print($"spawned {e.Code} id {e.EntityId}");
                    break;
                case "look":
                    // The forms are: look entity id, look none, or look x y z with an optional
                    // face that defaults to up.
                    if (a[1] == "entity") Game.LookEntity(long.Parse(a[2]));
                    else if (a[1] == "none") Game.Look(null, null);
                    else Game.Look(new BlockPos(I(a[1]), I(a[2]), I(a[3])), BlockFacing.FromCode(Arg(4) ?? "up"));
                    break;
                case "sneak": Game.Sneak(a[1] == "on"); break;
                // The start time is taken before Use runs, so hold bar times printed during the
                // use count from its beginning.
                case "use": useStart = Game.ElapsedMilliseconds; Game.Use(D(a[1])); break;
                case "rclick": Game.RightClick(); break;
                case "hit": print(Game.Hit() ? "hit landed" : "the hit did nothing"); break;
                case "shoot": print(Game.Shoot() ? "arrow hit" : "the shot did nothing"); break;
                case "key": Game.KeyPress(Enum.Parse<GlKeys>(a[1], true)); break;
                // click and type take the rest of the line, so labels and typed text may contain
                // spaces.
                case "click": if (!OnDialog(d => d.Click(Rest(1)))) print("nothing to click: " + Rest(1)); break;
                case "type": if (!OnDialog(d => d.Type(Rest(1)))) print("no text field"); break;
                // A non-null result from Craft is printed as it is; null counts as success.
                case "craft": print(Crafting.Craft(Game, Code(a[1])) ?? "crafted " + a[1]); break;
                // Further players join at 3,1,0.
                case "join": Game.Join(a[1], 3, 1, 0); break;
                case "leave": Game.Leave(Game.OwnPlayerUid); break;
                case "tick": Game.RunSeconds(D(a[1])); break;
                case "hours":
                    // Ticks until the calendar reaches the target. For example, at hour 8.2,
                    // "hours 2" ticks until TotalHours is at least 10.2.
                    double until = Game.Calendar.TotalHours + D(a[1]);
                    while (Game.Calendar.TotalHours < until) Game.Tick();
                    break;
                case "show": Show(); break;
                default: print("unknown command " + a[0]); break;
            }
        }
        catch (Exception ex) { print("error: " + ex.Message); }
    }

    void Give(ItemSlot slot, string code, string count)
    {
        // A null code empties the slot.
        slot.Itemstack = code == null ? null : NewStack(code, count);
        slot.MarkDirty();
        Game.Sync();
    }

    void Swap(ItemSlot a, ItemSlot b)
    {
        (a.Itemstack, b.Itemstack) = (b.Itemstack, a.Itemstack);
        a.MarkDirty();
        b.MarkDirty();
        Game.Sync();
    }

    /// <summary>
    /// Acts on the most recently opened LhDialog. Flush and Sync run whether or not the action
    /// succeeded, and the result only says whether a dialog existed and accepted the action.
    /// </summary>
    bool OnDialog(Func<LhDialog, bool> act)
    {
        var d = Client.OpenedGuis.OfType<LhDialog>().LastOrDefault();
        bool done = d != null && act(d);
        Game.Flush();
        Game.Sync();
        return done;
    }

    // ---- show ----
    void Show()
    {
        // Everything except the aimed entity's details is read from the client's view.
        var me = Client.OwnPlayer;
        var e = me.Entity;
        var sb = new StringBuilder();
        sb.AppendLine($"== {me.PlayerName} at {e.Pos.X:0.#},{e.Pos.Y:0.#},{e.Pos.Z:0.#}, hour {Game.Calendar.TotalHours:0.00}{(e.Alive ? "" : ", dead")}");
        sb.AppendLine(Vitals(e));
        Hand(sb, "right hand", me.Inventory.ActiveHotbarSlot);
        Hand(sb, "left hand", me.Inventory.LeftHandSlot);
        // Other non-empty hotbar slots are listed as carried; the active slot is already shown as
        // the right hand.
        foreach (var s in me.Inventory.Hotbar.Where(s => s != me.Inventory.ActiveHotbarSlot && !s.Empty)) sb.AppendLine("  carried: " + s.Itemstack.StackSize + "x " + s.Itemstack.GetName());
        if (me.CurrentBlockSelection?.Position is { } pos)
        {
            var block = Client.Blocks.GetBlock(pos);
            sb.AppendLine($"aimed block {pos}: {block.Code} ({block.GetHeldItemName(new ItemStack(block))})");
            Indent(sb, block.GetPlacedBlockInfo(Client.World, pos, me));
        }
        // The entity must also exist on the server. Vitals and AI tasks come from the server's
        // copy, and animations from the client's copy.
        if (me.CurrentEntitySelection?.Entity is { } te && Server.World.GetEntityById(te.EntityId) is { } se)
        {
            sb.AppendLine($"aimed entity {se.Code} id {se.EntityId} at {se.Pos.X:0.#},{se.Pos.Y:0.#},{se.Pos.Z:0.#}{(se.Alive ? "" : ", dead")}");
            sb.AppendLine(Vitals(se));
            foreach (var t in se.GetBehavior<EntityBehaviorTaskAI>()?.Tasks ?? new())
                sb.AppendLine($"  task {t.GetType().Name}: {(t.Active ? "active, target " + (t as AiTaskBaseTargetable)?.targetEntity : "idle")}");
            // Sorting the names keeps the output stable between runs.
            if (((AnimationManager)te.AnimManager).Active.Count > 0) sb.AppendLine("  seen playing: " + string.Join(", ", ((AnimationManager)te.AnimManager).Active.Order()));
        }
        foreach (var t in LhHud.Texts(Client)) sb.AppendLine("hud: " + t);
        foreach (var d in Client.OpenedGuis.OfType<LhDialog>())
        {
            sb.AppendLine("dialog:");
            foreach (var t in d.Texts()) sb.AppendLine("  " + t.Replace("\n", "\n  "));
        }
        // Only effect indices with a positive target are listed; for example targets {0, 0.5, 0}
        // print "1=0.5".
        var fx = Enumerable.Range(0, ScreenFx.Target.Length).Where(i => ScreenFx.Target[i] > 0).Select(i => $"{i}={ScreenFx.Target[i]:0.##}");
        if (fx.Any()) sb.AppendLine("screen effects: " + string.Join(" ", fx));
        if (ScreenFx.HeartBpm > 0) sb.AppendLine($"heart rate: {ScreenFx.HeartBpm:0} bpm");
        // A frame is rendered first so that the hotbar check compares against the current frame
        // number.
        Client.RenderFrame(0);
        bool hudShown = Client.OpenedGuis.OfType<HudHotbar>().Any(h => h.LastRenderedFrame == Game.Frame);
        sb.AppendLine("hud: " + (hudShown ? "shown" : "hidden"));
        foreach (var m in Client.CurrentModifiers.Keys) sb.AppendLine("ambient: " + m);
        // Repeated records are collapsed, so three identical sounds print as "sound x3".
        if (Client.Records.Count > 0) sb.AppendLine("heard/felt: " + string.Join("; ", Client.Records.GroupBy(r => r).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
        if (Client.Particles > 0) sb.AppendLine($"particles: {Client.Particles}");
        // Records and particles are cleared, so the next show reports only what happened after
        // this one.
        Client.Records.Clear();
        Client.Particles = 0;
        print(sb.ToString().TrimEnd());
    }

    /// <summary>Health, saturation, oxygen, body temperature, stats off their base, the mod's effect rows, pending effects, fx levels and the marks effects leave on the entity, as the client sees them.</summary>
    static string Vitals(Entity e)
    {
        var sb = new StringBuilder();
        if (e.GetBehavior<EntityBehaviorHealth>() is { } h) sb.Append($"  health {h.Health:0.##}/{h.MaxHealth:0.##}");
        if (e.GetBehavior<EntityBehaviorHunger>() is { } hu) sb.Append($", saturation {hu.Saturation:0}");
        if (e.GetBehavior<EntityBehaviorBreathe>() is { } br) sb.Append($", oxygen {br.Oxygen:0}/{br.MaxOxygen:0}");
        if (e.GetBehavior<EntityBehaviorBodyTemperature>() is { } bt) sb.Append($", body {bt.CurBodyTemperature:0.#}°C");
        foreach (var d in e.GetBehavior<EntityBehaviorHealth>()?.ActiveDoTEffects ?? new()) sb.Append($"\n  damage over time: {(EnumDamageOverTimeEffectType)d.EffectType} {d.Damage:0.##} x{d.TicksLeft}");
        // Only stat categories whose sum differs from zero are shown.
        foreach (var cat in e.Stats.Categories.Where(c => Math.Abs(e.Stats.Sum(c)) > 1e-4))
            sb.Append($"\n  stat {cat} {e.Stats.GetBlended(cat):0.###}");
        // Entries come from both of the mod's trees. Strength is shown only when it differs from
        // its default of 1.
        foreach (var (key, title) in new[] { ("alvolorActive", "effect"), ("alvolorPending", "pending") })
            foreach (var kv in e.WatchedAttributes.GetTreeAttribute(key) ?? new TreeAttribute())
                if (kv.Value is ITreeAttribute r) sb.Append($"\n  {title} {r.GetString("effect")} ({r.GetString("verva")}, {r.GetString("mode")}) {r.GetFloat("left"):0.#}s left{(r.GetFloat("strength", 1) != 1 ? $", strength {r.GetFloat("strength"):0.##}" : "")}");
        var fxLevels = (e.WatchedAttributes.GetTreeAttribute("alvolorFx") ?? new TreeAttribute()).Where(kv => kv.Value.GetValue() is float f && f > 0);
        if (fxLevels.Any()) sb.Append("\n  fx " + string.Join(" ", fxLevels.Select(kv => $"{kv.Key}={(float)kv.Value.GetValue():0.#}")));
        // Marks are top-level watched attributes other than trees and entityDead. Values of 0f or
        // false are hidden, but an integer 0 is still listed.
        var marks = e.WatchedAttributes.Where(kv => kv.Value is not ITreeAttribute && kv.Key != "entityDead" && kv.Value.GetValue() is not (0f or false));
        if (marks.Any()) sb.Append("\n  marks " + string.Join(" ", marks.Select(kv => $"{kv.Key}={(kv.Value.GetValue() is float f ? f.ToString("0.##", CultureInfo.InvariantCulture) : kv.Value)}")));
        return sb.ToString();
    }

    void Hand(StringBuilder sb, string name, ItemSlot slot)
    {
        if (slot.Empty) { sb.AppendLine(name + ": empty"); return; }
        sb.AppendLine($"{name}: {slot.StackSize}x {slot.Itemstack.GetName()} ({slot.Itemstack.Collectible.Code})");
        var dsc = new StringBuilder();
        // false asks for the description without debug details.
        slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, Client.World, false);
        Indent(sb, dsc.ToString());
    }

    static void Indent(StringBuilder sb, string text)
    {
        // Strips anything between angle brackets, then drops trailing spaces and empty lines and
        // indents each remaining line by two spaces. Null text adds nothing.
        text = System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");
        foreach (var l in text.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0)) sb.AppendLine("  " + l);
    }

    public void Dispose() => Game.Dispose();
}
