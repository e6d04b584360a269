// Stand-in for the game's math types (Vintagestory.API.MathTools): positions, vectors, colours and helpers.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos Copy() => new BlockPos(X, Y, Z);
        public BlockPos DownCopy(int length = 1) => new BlockPos(X, Y - length, Z);
        public BlockPos UpCopy(int length = 1) => new BlockPos(X, Y + length, Z);
        public BlockPos AddCopy(BlockFacing f) => new BlockPos(X + f.Normali.X, Y + f.Normali.Y, Z + f.Normali.Z);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);
        public bool Equals(BlockPos o) => o is not null && X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d a) => Add(a.X, a.Y, a.Z);
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Mul(double val) { X *= val; Y *= val; Z *= val; return this; }
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public override string ToString() => $"{X:0.##}, {Y:0.##}, {Z:0.##}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public float XSize => X2 - X1;
    }

    public class Size2i
    {
        public int Width, Height;
        public Size2i(int w, int h) { Width = w; Height = h; }
    }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new("north", new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new("east", new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new("south", new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new("west", new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new("up", new Vec3i(0, 1, 0));
        public static readonly BlockFacing DOWN = new("down", new Vec3i(0, -1, 0));
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public readonly string Code;
        public readonly Vec3i Normali;
        BlockFacing(string code, Vec3i normal) { Code = code; Normali = normal; }
        public static BlockFacing FromCode(string code) => Array.Find(ALLFACES, f => f.Code == code?.ToLowerInvariant());
        public override string ToString() => Code;
    }

    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
        public static int ColorOverlay(int rgba1, int rgba2, float c2weight)
        {
            int Mix(int shift) => (int)(((rgba1 >> shift) & 0xff) * (1 - c2weight) + ((rgba2 >> shift) & 0xff) * c2weight) << shift;
            return Mix(24) | Mix(16) | Mix(8) | Mix(0);
        }
    }

    public static class GameMath
    {
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;
        public static int MurmurHash3(int x, int y, int z)
        {
            unchecked
            {
                uint h = (uint)(x * 73856093 ^ y * 19349663 ^ z * 83492791);
                h ^= h >> 16; h *= 0x85ebca6b; h ^= h >> 13; h *= 0xc2b2ae35; h ^= h >> 16;
                return (int)h;
            }
        }
    }

    public enum EnumDistribution { UNIFORM, TRIANGLE, GAUSSIAN, NARROWGAUSSIAN, INVERSEGAUSSIAN, NARROWINVERSEGAUSSIAN, INVEXP, STRONGINVEXP, STRONGERINVEXP, DIRAC }
    public enum EnumTransformFunction { IDENTICAL, LINEAR, LINEARNULLIFY, LINEARREDUCE, LINEARINCREASE, QUADRATIC, INVERSELINEAR, ROOT, SINUS, CLAMPEDPOSITIVESINUS, COSINUS, SMOOTHSTEP }

    public class NatFloat
    {
        public float avg, var;
        public EnumDistribution dist;
        public NatFloat() { }
        /// <summary>
        /// The variance and distribution are stored but nextFloat ignores them; the game's NatFloat
        /// draws a random value around avg, spread by var according to dist.
        /// </summary>
        public NatFloat(float averagevalue, float variance, EnumDistribution distribution) { avg = averagevalue; var = variance; dist = distribution; }
        /// <summary>The stand-in draws the average: runs stay repeatable.</summary>
        public float nextFloat() => avg;
    }

    /// <summary>
    /// Only holds the transform and factor; unlike the game's class, it has no nextFloat, so no
    /// value is ever evolved through the transform.
    /// </summary>
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;
        public static EvolvingNatFloat create(EnumTransformFunction function, float factor) => new() { Transform = function, Factor = factor };
    }

    public class WeightedFloat
    {
        public float Value, Weight;
        public WeightedFloat(float value, float weight) { Value = value; Weight = weight; }
    }

    public class WeightedFloatArray
    {
        public float[] Value;
        public float Weight;
        public WeightedFloatArray(float[] value, float weight) { Value = value; Weight = weight; }
    }
}
