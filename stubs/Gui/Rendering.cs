// Stand-in for the Gui widget library: edge insets.
namespace Gui.Rendering;

public struct EdgeInsets
{
    public float Left, Top, Right, Bottom;

    public static EdgeInsets Only(float left = 0, float top = 0, float right = 0, float bottom = 0)
        => new() { Left = left, Top = top, Right = right, Bottom = bottom };

    public static EdgeInsets Symmetric(float vertical = 0, float horizontal = 0)
        => Only(horizontal, vertical, horizontal, vertical);
}
