// Stand-in for the Unity engine (not Unity itself): the value types and math helpers the plug-in
// calls.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        /// <summary>
        /// Compares exactly, whereas Unity's operator treats vectors a tiny distance apart as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        /// <summary>
        /// Drops trailing zeros and prints (800, 400), where Unity prints fixed decimals.
        /// </summary>
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    // Stand-in: keeps Euler angles and composes by adding them, exact for turns about one axis,
    // the only kind the plug-in makes.
    public struct Quaternion
    {
        public Vector3 eulerAngles;
        /// <summary>
        /// The % operator keeps the sign, so Euler(0, 0, -10) stores -10, while Unity reports
        /// eulerAngles from 0 to 360, as 350.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x % 360, y % 360, z % 360) };
        public static Quaternion operator *(Quaternion a, Quaternion b) =>
            Euler(a.eulerAngles.x + b.eulerAngles.x, a.eulerAngles.y + b.eulerAngles.y, a.eulerAngles.z + b.eulerAngles.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            System.Math.Abs(target - current) <= maxDelta ? target : current + System.Math.Sign(target - current) * maxDelta;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
    }
}
