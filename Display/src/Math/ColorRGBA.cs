namespace Display.Math
{
    /// <summary>
    /// A colour with components from 0 to 1. The integer constructors take 0 to 255 per component
    /// and scale them down.
    /// </summary>
    public struct ColorRGBA
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public ColorRGBA(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>Opaque.</summary>
        public ColorRGBA(float r, float g, float b)
            : this(r, g, b, 1.0f)
        {
        }

        public ColorRGBA(int r, int g, int b, int a)
            : this(r / 255.0f, g / 255.0f, b / 255.0f, a / 255.0f)
        {
        }

        /// <summary>Opaque, from 0 to 255 components.</summary>
        public ColorRGBA(int r, int g, int b)
            : this(r, g, b, 255)
        {
        }

        public override string ToString() => $"({R}, {G}, {B}, {A})";
    }
}
