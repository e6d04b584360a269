// Stand-in for OpenTK's Vector4 (the colour type of the Gui widget library).
namespace OpenTK.Mathematics;

public struct Vector4
{
    public float X, Y, Z, W;

    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}
