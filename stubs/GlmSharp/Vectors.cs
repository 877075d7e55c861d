// Stand-in for the GlmSharp vector package, which the package registry does not serve: only the
// members that the library calls.
namespace GlmSharp
{
    public struct dvec2
    {
        public double x;
        public double y;

        public dvec2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct vec2
    {
        public float x;
        public float y;

        public vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static vec2 operator *(vec2 v, float s) => new(v.x * s, v.y * s);
    }

    public struct vec3
    {
        public float x;
        public float y;
        public float z;

        public vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public vec2 xz => new(x, z);

        public static vec3 operator -(vec3 a, vec3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }
}
