// Stand-in for the Gui widget library: namespaces the mod imports but uses nothing from.
namespace Gui.Widgets.Lists
{
    internal static class ListsNamespace { }
}

namespace Gui.Widgets.Scrolling
{
    internal static class ScrollingNamespace { }
}
