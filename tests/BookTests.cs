/*
 * Drives the verva book dialog through a Session whose output lines collect in lines, and checks
 * navigation, chapter parsing and the page markup helpers. Open gives the book and can replace the
 * chapters attribute on the client's item. It does this before the "use" command that opens the
 * book, so the dialog reads the replaced list. Book, Texts and Page read the open dialog back from
 * the client's opened GUIs. The constructor clears the static last-chapter field, so reopening on
 * the last chapter cannot carry over from one test to the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlvoLor;
using Gui.Widgets.Basic;
using Gui.Widgets.Spans;
using LHCore.Ui;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Xunit;

public class BookTests
{
    /// <summary>
    /// Every output line the session writes lands here; after a "show" command, lines.Last() holds
    /// the rendered dialog.
    /// </summary>
    readonly List<string> lines = new();

    // The last chapter read is kept in a static field; every test starts from a fresh one.
    public BookTests() => typeof(GuiDialogVervaBook).GetField("lastId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    /// Gives the book (with other chapters on the client's item when given) and opens it.
    Session Open(string chapters = null)
    {
        var s = new Session(lines.Add);
        s.Run("give vervabook");
        if (chapters != null)
            s.Game.Client.World.GetItem(new AssetLocation("alvolor:vervabook")).Attributes = new JsonObject(JObject.Parse("{chapters:" + chapters + "}"));
        s.Run("use 0.1");
        return s;
    }

    /// <summary>
    /// SingleOrDefault yields null once the book is closed, which the close and refuse tests assert
    /// on.
    /// </summary>
    static GuiDialogVervaBook Book(Session s) => s.Game.Client.OpenedGuis.OfType<GuiDialogVervaBook>().SingleOrDefault();
    static List<string> Texts(Session s) => Book(s).Texts();
    /// <summary>
    /// The page counter "n / m" is the text just before the last one (the › arrow), hence index ^2.
    /// </summary>
    static string Page(Session s) { var t = Texts(s); return t[^2]; }

    [Fact]
    public void ReadingMovesByKeysTabsRowsLinksSearchesClosesAndReopensOnTheLastChapter()
    {
        using var s = Open();
        s.Run("show");
        var shown = lines.Last();
        // The » mark sits on both the current volume tab and the current chapter row.
        Assert.Contains("  Book of vervas\n  » Brewing\n  Vervas\n  Search\n  » Brewing\n  Herbs\n  The cauldron\n  Vervas\n", shown);
        Assert.Contains("Boil herbs in the [cauldron], then strain the brew.\n  Back\n  ‹\n  1 / 5\n  ›", shown);
        s.Run("key Right");
        Assert.Equal("2 / 5", Page(s));
        Assert.Contains("» Herbs", Texts(s));
        s.Run("key BackSpace");
        Assert.Equal("1 / 5", Page(s));
        s.Run("click Vervas");
        Assert.Equal("4 / 5", Page(s));
        // Clicking the Vervas tab jumps to that volume's first chapter (4 of 5), and the chapter
        // rows switch to that volume's list.
        Assert.Equal(["Book of vervas", "Brewing", "» Vervas", "Search", "Brewing", "» Vervas", "Keeping"], Texts(s).Take(7));
        s.Run("click Keeping");
        Assert.Equal("5 / 5", Page(s));
        s.Run("click Brewing");
        s.Run("click cauldron");
        Assert.Equal("3 / 5", Page(s));
        Assert.Contains("» The cauldron", Texts(s));
        // Typing fills the search field, and the results replace the rows after it: a count line,
        // then the matching chapter titles.
        s.Run("type keep");
        Assert.Equal(["keep", "Found: 1", "Keeping"], Texts(s).Skip(3).Take(3));
        s.Run("key Right");
        Assert.Equal("3 / 5", Page(s));
        s.Run("type zzz");
        Assert.Contains("Nothing found", Texts(s));
        s.Run("show");
        // The six page sounds match the six page changes so far: Right, BackSpace, Vervas,
        // Keeping, Brewing and the cauldron link; the Right after the search moved nothing.
        Assert.Contains("heard/felt: sound page x6", lines.Last());
        s.Run("rclick");
        // A right click closes the dialog; the next use reopens it on chapter 3, the last one
        // read, and a further use closes it again.
        Assert.Null(Book(s));
        s.Run("use 0.1");
        Assert.Equal("3 / 5", Page(s));
        Assert.Contains("Search", Texts(s));
        s.Run("use 0.1");
        Assert.Null(Book(s));
    }

    [Fact]
    public void ChaptersWithoutOrWithRepeatedIdsAreSkippedAndLevelZeroStartsAVolume()
    {
        // Of eight entries, the one with no id, the one with an empty id and the second vervas are
        // dropped, leaving five chapters in two volumes: Vervas (vervas, keeping) and Brewing
        // (brewing, herbs, cauldron).
        using var s = Open("""
            [{id:'vervas',level:0},{level:1},{id:''},{id:'keeping',level:1},{id:'vervas',level:1},
             {id:'brewing',level:0},{id:'herbs',level:1},{id:'cauldron',level:2}]
            """);
        Assert.Equal(["Book of vervas", "» Vervas", "Brewing", "Search", "» Vervas", "Keeping", "Brewing"], Texts(s).Take(7));
        Assert.Equal("1 / 5", Page(s));
        s.Run("click Brewing");
        s.Run("key Right");
        s.Run("key Right");
        // Clicking Brewing lands on page 3, its first chapter, and two Rights reach page 5, the
        // level 2 cauldron entry.
        Assert.Equal("5 / 5", Page(s));
        Assert.Equal(["Vervas", "» Brewing", "Search", "Vervas", "Brewing", "Herbs", "» The cauldron"], Texts(s).Skip(1).Take(7));
    }

    [Fact]
    public void ABookWithNoValidChaptersWarnsAndDoesNotOpen()
    {
        using var s = Open("[{level:0},{id:''}]");
        Assert.Null(Book(s));
        // With no usable chapter the dialog is never opened and a warning is logged under the
        // alvolor tag.
        Assert.Contains(lines, l => l.Contains("Warning] [alvolor] книга: нет оглавления"));
    }

    [Fact]
    public void BackWalksItsOwnHistoryWithoutRecordingItself()
    {
        using var s = Open();
        foreach (var c in new[] { "key Right", "key Right", "click Vervas", "key BackSpace" }) s.Run(c);
        // Pages went 1, 2, 3, 4; the BackSpace returned to 3 without adding itself to the history,
        // so the next step back reaches 2 and not 4.
        Assert.Equal("3 / 5", Page(s));
        s.Run("key BackSpace");
        Assert.Equal("2 / 5", Page(s));
        s.Run("click Back");
        Assert.Equal("1 / 5", Page(s));
        s.Run("show");
        s.Run("key BackSpace");
        s.Run("click Back");
        // At the first history entry BackSpace does nothing, and the Back button is gone from the
        // dialog.
        Assert.Equal("1 / 5", Page(s));
        Assert.Equal("nothing to click: Back", lines.Last());
        s.Run("show");
        // The no-op BackSpace and the missing Back button produced no page sound after the
        // previous show.
        Assert.DoesNotContain("sound page", lines.Last());
    }

    [Fact]
    public void PagesUseTheBookFontAndOnlyLinksTakeTheLinkColour()
    {
        // PaperInk swaps any font family for the book's font; null gives an empty string.
        Assert.Equal("<font family=\"LH Forum\">a</font>", GuiDialogVervaBook.PaperInk("<font family=\"Lora\">a</font>"));
        Assert.Equal("", GuiDialogVervaBook.PaperInk(null));
        string went = null;
        var rt = (RichText)GuiDialogVervaBook.Page("<font family=\"Lora\">See</font> <a href=\"lhbook://herbs\">herbs</a>", h => went = h, null);
        var spans = ((TextSpan)rt.Span).Children.Cast<TextSpan>().ToList();
        Assert.Equal(["See", " ", "herbs"], spans.Select(t => t.Text));
        // Plain text spans take the parchment colour and only the anchor takes brass; tapping it
        // hands the raw href to the callback.
        Assert.Equal([Pal.Light.Parchment, Pal.Light.Parchment, Pal.Light.Brass], spans.Select(t => t.Style.Value.Color.Value));
        spans[2].Recognizer.OnTap();
        Assert.Equal("lhbook://herbs", went);
    }
}
