/*
 * Builds a book dialog from the item's `chapters` attribute. The constructor reads the entries
 * into a flat chapter list, an id-to-index map and a list of indices where each level-0 volume
 * starts. Every way of moving (keys, buttons, tabs, contents rows, in-book links) goes through
 * `Go`, which updates the current index, the history and the static last-chapter id, then fires
 * the shared `Poke`. `BookFrame` owns the two scroll controllers and rebuilds on that `Poke` by
 * calling back into `BuildBody`, which lays everything out through the static `Compose`. Only one
 * dialog instance is tracked, and a second `Open` closes it instead of opening another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LHCore.Ui;
using Gui.Vtml;
using Gui.Widgets;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Spans;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Scroll;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace AlvoLor;

/// Книга: вкладки томов, оглавление с поиском и страница с VTML-текстом.
public class GuiDialogVervaBook : LhDialog
{
    /// <summary>
    /// Sizes are in GUI units; `Compose` uses 960 for the tab strip, which equals `LeftW + Gap +
    /// RightW` (300 + 20 + 640).
    /// </summary>
    public const float LeftW = 300, RightW = 640, Gap = 20;
    public const float BodyH = 520;
    public const float TabsH = 32;
    public const float NavH = 34;
    public const float SearchH = 32;
    /// <summary>
    /// `Toc` also uses `TocH` as the visible height when deciding whether to scroll to the active
    /// row.
    /// </summary>
    const float TocH = 472;
    const float PageH = 468;
    /// <summary>
    /// This field is static, so it outlives the dialog and is shared by every book item. The
    /// constructor uses it only if the id exists in this book's chapter list.
    /// </summary>
    static string lastId;
    /// <summary>
    /// Set only after a dialog with chapters is about to open. `OnGuiClosed` clears it only while
    /// it still refers to the closing dialog.
    /// </summary>
    static GuiDialogVervaBook openInstance;
    public override string DialogCode => "alvolorbook";
    public override bool PrefersUngrabbedMouse => true;
    public override double DrawOrder => 0.21;

    public static void Open(ICoreClientAPI capi, ItemStack book)
    {
        // Повторное открытие закрывает уже открытую книгу.
        if (openInstance != null && openInstance.IsOpened()) { openInstance.TryClose(); return; }
        var d = new GuiDialogVervaBook(capi, book);
        // `BuildBody` and `OnGuiOpened` index `chapters[cur]`, so a book with no valid entries is
        // logged and never opened, and `openInstance` stays unchanged.
        if (d.chapters.Count == 0) { capi.Logger.Warning("[alvolor] книга: нет оглавления (attributes.chapters)"); return; }
        openInstance = d;
        d.TryOpen();
    }

    // ---------- данные: из attributes.chapters ----------
    readonly List<Chapter> chapters = new();
    /// <summary>
    /// Maps chapter id to its index in `chapters`; the constructor skips repeated ids, so the first
    /// entry wins.
    /// </summary>
    readonly Dictionary<string, int> byId = new();
    /// <summary>
    /// Chapter index of each level-0 entry in book order; a volume's position in this list is its
    /// tab index.
    /// </summary>
    readonly List<int> tops = new(); // индекс тома = вкладка
    /// <summary>
    /// Holds chapter indices; `Back` pops from it without pushing, so repeated Backspace walks
    /// further back.
    /// </summary>
    readonly Stack<int> history = new(); // Назад к предыдущей главе
    int cur;
    /// <summary>
    /// Cleared by `Go` and set again once `Toc` has scrolled or the search text changed.
    /// </summary>
    bool tocScrolled; // оглавление один раз прокручивается к активной главе
    ScrollController tocCtl, pageCtl;
    /// <summary>
    /// Fired after every state change; `BookFrameState` listens to it and rebuilds the whole body.
    /// </summary>
    readonly Poke poke = new();
    readonly TextEditingController search = new("");
    readonly FocusNode searchFocus = new();
    /// <summary>
    /// `Top` is the index of the level-0 chapter whose volume contains this chapter.
    /// </summary>
    class Chapter { public string Id, Mark, Title, Tab; public int Level, Top; }

    string prefix; string title;

    GuiDialogVervaBook(ICoreClientAPI capi, ItemStack book) : base(capi)
    {
        var a = book.Collectible.Attributes;
        // When the item has no attributes, the null-conditional falls through to the same default
        // prefix.
        prefix = a?["langPrefix"].AsString("alvolor:bk-") ?? "alvolor:bk-";
        title = Lang.Get(a?["titleCode"].AsString("alvolor:item-vervabook") ?? "alvolor:item-vervabook");
        var chs = a?["chapters"].AsArray(); if (chs == null) return;
        int top = 0;
        foreach (var e in chs)
        {
            // Entries with no id, or with an id already seen, are dropped entirely and take no
            // page number.
            var id = e["id"].AsString(null); if (string.IsNullOrEmpty(id) || byId.ContainsKey(id)) continue;
            var ch = new Chapter { Id = id, Level = e["level"].AsInt(0), Mark = e["mark"].AsString("start"),
                Title = Lang.Get(prefix + id + "-t") };
            ch.Tab = Lang.GetIfExists(prefix + id + "-tab") ?? ch.Title;
            // A level-0 entry starts a new volume and later entries inherit its index. For
            // example, levels [0,1,1,0,1] give tops [0,3] and Top values [0,0,0,3,3].
            if (ch.Level == 0) { top = chapters.Count; tops.Add(top); }
            ch.Top = top;
            byId[id] = chapters.Count;
            chapters.Add(ch);
        }
        cur = lastId != null && byId.TryGetValue(lastId, out var l) ? l : 0; // открываем на главе, где закрыли
    }

    protected override string Title => title;

    /// `remember` — обычный переход помнит, откуда пришёл; кнопка «Назад» — нет.
    void Go(int idx, bool remember = true)
    {
        // Out-of-range or current indices do nothing: no history entry, no sound, no rebuild. So
        // Left on the first chapter and Right on the last are no-ops.
        if (idx < 0 || idx >= chapters.Count || idx == cur) return;
        if (remember) history.Push(cur);
        cur = idx; lastId = chapters[cur].Id;
        // Clearing this flag lets the next `Toc` build scroll the contents to the new chapter.
        tocScrolled = false;
        Sfx.Page();
        pageCtl?.JumpTo(0); // новая глава — с начала страницы
        poke.Fire();
    }

    /// <summary>
    /// Unknown or null ids are ignored silently.
    /// </summary>
    void Go(string id) { if (id != null && byId.TryGetValue(id, out var i)) Go(i); }

    /// Своя история переходов; false = истории нет.
    bool Back()
    {
        if (history.Count == 0) return false;
        Go(history.Pop(), false);
        return true;
    }

    /// `lhbook://` — переход внутри книги, остальное отдаётся `LinkTextComponent`.
    void OnLink(string href)
    {
        href ??= "";
        if (href.StartsWith("lhbook://")) { Go(href.Substring(9)); return; }
        // Any other href is handed to the game's link component; a failure is only logged at debug
        // level.
        try { new LinkTextComponent(capi, "", CairoFont.WhiteSmallText(), null) { Href = href }.HandleLink(); }
        catch (Exception e) { capi.Logger.Debug("[alvolor] ссылка {0}: {1}", href, e.Message); }
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        // Recorded on open so reopening lands here even if the reader never changes chapter.
        lastId = chapters[cur].Id;
        // The global mouse hook catches right clicks outside the dialog too. `OnGuiClosed`
        // unsubscribes it.
        capi.Event.MouseDown += OnAnyMouseDown;
    }

    // Правая кнопка мыши закрывает книгу.
    public override void OnMouseDown(MouseEvent args)
    {
        // A right click inside the dialog is consumed and closes it before the base handler sees
        // it.
        if (args.Button == EnumMouseButton.Right) { args.Handled = true; TryClose(); return; }
        base.OnMouseDown(args);
    }

    void OnAnyMouseDown(MouseEvent e)
    {
        if (e.Button != EnumMouseButton.Right || !IsOpened()) return;
        e.Handled = true;
        TryClose();
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        if (ReferenceEquals(openInstance, this)) openInstance = null;
        capi.Event.MouseDown -= OnAnyMouseDown;
    }

    public override void OnKeyDown(KeyEvent args)
    {
        // Стрелки листают, Backspace — назад; пока в поиске фокус, клавиши идут полю.
        if (!searchFocus.HasFocus)
        {
            // Arrows and Backspace act on the book only while the search field is unfocused;
            // otherwise they fall through to the base handler and the field.
            if (args.KeyCode == (int)GlKeys.Left) { Go(cur - 1); args.Handled = true; return; }
            if (args.KeyCode == (int)GlKeys.Right) { Go(cur + 1); args.Handled = true; return; }
            if (args.KeyCode == (int)GlKeys.BackSpace) { Back(); args.Handled = true; return; }
        }
        base.OnKeyDown(args);
    }

    // ---------- разметка ----------
    protected override Widget Body() => new BookFrame((toc, page) =>
    {
        // `BookFrame` passes the same two controllers on every build; they are kept so `Go`, the
        // search field and `Toc` can jump them.
        tocCtl = toc; pageCtl = page;
        return BuildBody();
    }, poke);

    Widget BuildBody()
    {
        var ch = chapters[cur];
        int activeTab = tops.IndexOf(ch.Top);
        // `Compose` adds a tooltip with the title only when the short tab label differs from it.
        var tabs = tops.Select(i => (chapters[i].Tab, chapters[i].Title)).ToArray();
        // The key is the chapter id, so the page widget counts as new whenever the chapter
        // changes.
        var page = new Rise(Page(Lang.Get(prefix + ch.Id) ?? "", OnLink, capi.Logger),
            8f, 260, new ValueKey<string>(ch.Id));
        var nav = new SizedBox(RightW, NavH, new Row(6, MainAxisAlignment.Start,
                CrossAxisAlignment.Center, Gui.Core.Layout.MainAxisSize.Min,
                new Widget[]
        {
            new Plate(Lang.Get(prefix + "ui-goback"), () => Back(), history.Count > 0,
                null, Lang.Get(prefix + "ui-backhint"), 96, NavH, 15),
            new Gui.Widgets.Layout.Spacer(1),
            new Plate("‹", () => Go(cur - 1), cur > 0, null, Lang.Get(prefix + "ui-prevhint"), 30, 30, 20, false, null, true),
            new SizedBox(90, null, new Text(Lang.Get(prefix + "ui-page", cur + 1, chapters.Count),
                T.Centered(T.OneLine(T.Body(15, Pal.ParchmentDim))))),
            new Plate("›", () => Go(cur + 1), cur < chapters.Count - 1,
                null, Lang.Get(prefix + "ui-nexthint"), 30, 30, 20, false, null, true),
        }));
        // A tab click goes to the volume's first chapter unless that chapter is already current.
        // Clicking the active tab from inside a sub-chapter therefore returns to the volume start.
        return Compose(tabs, activeTab, i => { if (tops[i] != cur) Go(tops[i]); }, SearchField(), Toc(), tocCtl,
            page, pageCtl, nav);
    }

    /// Полоса корешков сверху, слева — поиск и оглавление, справа — страница и навигация.
    public static Widget Compose(
        (string Tab, string Title)[] tabs, int active, Action<int> onTab, Widget search,
        Widget toc, ScrollController tocCtl, Widget page, ScrollController pageCtl, Widget nav)
    {
        var tabList = new List<Widget>();
        for (int i = 0; i < tabs.Length; i++)
        {
            int k = i;
            // `k` is a per-iteration copy, so each tab's callback receives its own index and not
            // the final loop value.
            tabList.Add(W.Tip(new LeatherTab(tabs[i].Tab, i == active, () => onTab?.Invoke(k)), tabs[i].Tab == tabs[i].Title ? null : tabs[i].Title));
        }
        // A 1-unit rule at y = 31 forms the bottom edge of the 32-high strip under the tabs.
        var tabStrip = new SizedBox(960, TabsH, new Stack(new Widget[]
        {
            new Positioned(0, 31, null, null, 960, 1,
                new Container(new BoxStyle { Color = Pal.Hair }, null)),
            new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.End, Gui.Core.Layout.MainAxisSize.Min,
                tabList.ToArray()),
        }));
        var tocColumn = W.Col(8, new Widget[]
        {
            new SizedBox(LeftW, SearchH, search),
            W.Well(new SizedBox(292, TocH, Scroller(new Padding(EdgeInsets.Only(4, 6, 8, 6), toc), tocCtl, Pal.Parchment)), 4, null, null),
        });
        var pageColumn = W.Col(10, new Widget[]
        {
            W.Page(new SizedBox(630, PageH, Scroller(new Padding(EdgeInsets.Only(16, 12, 18, 16), page), pageCtl, Pal.Light.Parchment)), null, 4),
            nav,
        });
        return W.Col(12, new Widget[] { tabStrip, W.RowTop(Gap, new Widget[] { tocColumn, pageColumn }) });
    }

    static Widget Scroller(Widget child, ScrollController ctl, Vector4 ink)
        => new Scrollbar(ctl, new SingleChildScrollView(child, ctl, false),
            ScrollbarPosition.Right, 4,
            Pal.A(ink, 0.06f), Pal.A(ink, 0.35f), 2);

    // Поле поиска с подсказкой, пока оно пустое.
    Widget SearchField()
    {
        var fieldStyle = Kit.Theme.TextFieldStyle;
        fieldStyle.Height = SearchH;
        // Typing marks the contents as already scrolled, so the active-chapter jump does not
        // override the results. It then resets the list to the top and rebuilds.
        var field = new TextField(search, searchFocus, fieldStyle, null, _ => { tocScrolled = true; tocCtl?.JumpTo(0); poke.Fire(); });
        // The hint is overlaid only while the text is empty. `IgnorePointer` lets clicks on it
        // reach the field underneath.
        if ((search.Text ?? "").Length > 0) return field;
        return new Stack(new Widget[] { field, new Positioned(12, 6, null, null, null, null, new IgnorePointer(true,
            new Text(Lang.Get(prefix + "ui-search"), T.Body(15, Pal.Muted)))) });
    }

    /// Оглавление: тома и главы текущего тома либо результаты поиска.
    Widget Toc()
    {
        var rows = new List<Widget>();
        string q = (search.Text ?? "").Trim();
        IEnumerable<int> shown;
        if (q.Length > 0)
        {
            // Searches titles across all volumes, ignoring case in the current culture, and keeps
            // book order.
            var found = chapters.Select((c, i) => (c, i)).Where(t => t.c.Title.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0).Select(t => t.i).ToList();
            rows.Add(new SizedBox(null, 28, new Text(found.Count > 0 ? Lang.Get(prefix + "ui-found", found.Count) : Lang.Get(prefix + "ui-nothing"), T.Body(14, Pal.Muted))));
            shown = found;
        }
        else
        {
            int top = chapters[cur].Top;
            // Without a query, the list shows every volume heading plus the chapters of the
            // current volume only.
            shown = Enumerable.Range(0, chapters.Count).Where(i => chapters[i].Level == 0 || chapters[i].Top == top);
        }
        bool filtering = q.Length > 0;
        float y = 0; float activeY = -1;
        foreach (int i in shown)
        {
            var c = chapters[i];
            // Search results are drawn flat, with no indentation or volume spacing.
            int lvl = filtering ? 0 : c.Level;
            // An 8-unit gap goes before each volume heading except the book's first chapter. `y`
            // includes it so `activeY` matches the real row offset.
            if (!filtering && lvl == 0 && i != 0) { rows.Add(new SizedBox(null, 8, null)); y += 8; }
            float rh = lvl == 0 ? 30 : 26;
            if (i == cur) activeY = y;
            rows.Add(new TocRow(c.Title, lvl, i == cur, () => { if (i != cur) Go(i); }, rh));
            y += rh;
        }
        // Прокрутка к активной главе — один раз за переход.
        if (!tocScrolled && activeY >= 0 && tocCtl != null)
        {
            tocScrolled = true;
            // Rows near the top leave the scroll at 0. For example, `activeY` 200 < 432 gives 0,
            // while 600 gives 600 − 472/3 ≈ 442.7, which puts the row about a third of the way
            // down.
            tocCtl.JumpTo(activeY < TocH - 40 ? 0 : Math.Max(0, activeY - TocH / 3));
        }
        return new Column(0, MainAxisAlignment.Start, CrossAxisAlignment.Start, Gui.Core.Layout.MainAxisSize.Max, rows);
    }

    /// <summary>
    /// Swaps the exact `family="Lora"` attribute text for `LH Forum`; null becomes an empty string.
    /// </summary>
    public static string PaperInk(string vtml) => (vtml ?? "").Replace("family=\"Lora\"", "family=\"LH Forum\"");

    /// Текст страницы разбирается VTML-парсером `Gui.Vtml`.
    public static Widget Page(string vtml, Action<string> onLink, ILogger log)
    {
        vtml = PaperInk(vtml);
        var style = T.Body(16, Pal.Light.Parchment);
        InlineSpan content;
        // If conversion or span building throws, the raw markup is shown as one plain text span.
        try { content = Recolor(VtmlSpanBuilder.Build(VtmlConverter.Convert(vtml, style, log), style, onLink), Pal.Light.Brass); }
        catch (Exception ex) { log?.Warning("[alvolor] книга: {0}", ex.Message); content = new TextSpan(vtml, null, null, null); }
        return new RichText(content, style);
    }

    /// Ссылкам (узлам с распознавателем) задаётся цвет `link`.
    static InlineSpan Recolor(InlineSpan s, Vector4 link)
    {
        // Spans other than `TextSpan` are returned unchanged, along with everything beneath them.
        if (s is not TextSpan t) return s;
        List<InlineSpan> ch = null;
        if (t.Children != null) { ch = new List<InlineSpan>(); foreach (var c in t.Children) ch.Add(Recolor(c, link)); }
        SpanStyle? st = t.Style;
        // Only spans that have both a recognizer and an explicit style get the link colour. A
        // recognizer span without a style keeps its inherited colour.
        if (t.Recognizer != null && st.HasValue) { var v = st.Value; v.Color = link; st = v; }
        // A new span is built with the recoloured style and children; the input tree is left as it
        // was.
        return new TextSpan(t.Text, st, ch, t.Recognizer);
    }
}

/// Держит контроллеры прокрутки оглавления и страницы и перестраивается по `Poke`.
public sealed class BookFrame : StatefulWidget
{
    public readonly Func<ScrollController, ScrollController, Widget> Builder;
    public readonly Poke Poke;

    public BookFrame(Func<ScrollController, ScrollController, Widget> builder, Poke poke = null)
        : base() { Builder = builder; Poke = poke; }

    public override State CreateState() => new BookFrameState();
}

internal sealed class BookFrameState : State<BookFrame>
{
    ScrollController toc, page;

    public override void InitState()
    {
        base.InitState();
        // Both controllers are created once per state and survive rebuilds, so scroll positions
        // persist between pokes. `Dispose` releases them.
        toc = new ScrollController(null); toc.Attach(Element.Owner.GetTickerProvider());
        page = new ScrollController(null); page.Attach(Element.Owner.GetTickerProvider());
        Widget.Poke?.AddListener(OnPoke);
    }

    /// <summary>
    /// The empty `SetState` only schedules a rebuild; all real state lives in the dialog that
    /// `Builder` closes over.
    /// </summary>
    void OnPoke() => SetState(() => { });
    public override void Dispose() { Widget.Poke?.RemoveListener(OnPoke); toc?.Dispose(); page?.Dispose(); base.Dispose(); }
    public override Widget Build(BuildContext ctx) => Widget.Builder(toc, page);
}

public sealed class TocRow : StatefulWidget
{
    /// <summary>
    /// `Here` marks the current chapter, and `Height` is the row height `Toc` used for its offset
    /// sums: 30 for volumes and 26 for chapters.
    /// </summary>
    public readonly string Title; public readonly int Level; public readonly bool Here;
    public readonly Action OnTap; public readonly float Height;
    public TocRow(string title, int level, bool here, Action onTap, float height)
        : base() { Title = title; Level = level; Here = here; OnTap = onTap; Height = height; }
    public override State CreateState() => new TocRowState();
}
