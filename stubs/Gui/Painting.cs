// Stand-in for the Gui widget library: box styles.
using Gui.Rendering;
using OpenTK.Mathematics;

namespace Gui.Widgets.Painting;

public enum HitTestBehavior { DeferToChild, Opaque, Translucent }

public class BoxStyle
{
    public Vector4? Color { get; set; }
    public float? Height { get; set; }
    public EdgeInsets? Padding { get; set; }
    public HitTestBehavior? HitTestBehavior { get; set; }
}
