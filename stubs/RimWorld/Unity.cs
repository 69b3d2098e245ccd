// Stand-in for Unity (UnityEngine), not the real engine: the types and members this mod calls,
// written from its callers. Drawing is reported as a line by the stand-in game.
using System;

namespace UnityEngine
{
    public class Texture2D { public string path; }
    public class Material { public string path; }
    public class Mesh { public string name; }
    public class Shader { public string name; }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t);
        }
        /// <summary>
        /// Alpha is left out; Unity prints a color as "RGBA(r, g, b, a)".
        /// </summary>
        public override string ToString() => $"RGB({r:0.##}, {g:0.##}, {b:0.##})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>
        /// Only x and z are printed; Unity's Vector3 prints all three components.
        /// </summary>
        public override string ToString() => $"({x:0.##}, {z:0.##})";
    }

    /// <summary>A rotation as a unit quaternion.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        /// <summary>The rotation that turns the forward axis (+z) toward the given direction, about the up axis.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            // Only the turn about the up axis is kept, so forward.y is ignored; Unity's
            // LookRotation also pitches toward it.
            return AngleAxis((float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI), Vector3.up);
        }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double len = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            double half = angle * Math.PI / 360.0, s = len == 0 ? 0 : Math.Sin(half) / len;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }
        /// <summary>The angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            double dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1.0);
            return (float)(Math.Acos(dot) * 2.0 * 180.0 / Math.PI);
        }
    }

    public struct Matrix4x4
    {
        internal Vector3 position, scale;
        internal Quaternion rotation;
        public void SetTRS(Vector3 pos, Quaternion q, Vector3 s) { position = pos; rotation = q; scale = s; }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material mat, int layer)
        {
            // Draws nothing, only counts a line with the material's path; Unity renders the mesh.
            StandIn.Game.Count("draw mesh " + mat?.path, " at " + matrix.position);
        }
    }

    public static class Random
    {
        public static int Range(int min, int max) => Verse.Rand.Range(min, max);
    }
}
