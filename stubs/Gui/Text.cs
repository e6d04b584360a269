// Stand-in for the Gui widget library: text and span styles.
using OpenTK.Mathematics;

namespace Gui.Rendering.Text;

public enum TextAlign { Left, Center, Right }

public struct TextStyle
{
    public float Size { get; set; }
    public Vector4? Color { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    /// A font or face name (null = body font).
    public string Font { get; set; }
    /// No wrapping: one line, clipped.
    public bool SingleLine { get; set; }
    public TextAlign Align { get; set; }
}

public struct SpanStyle
{
    public Vector4? Color { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}
