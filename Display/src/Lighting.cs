namespace Display
{
    /// <summary>The render window's lights; only the ambient light is switched from outside.</summary>
    public class Lighting
    {
        private readonly DisplayContext context;

        internal Lighting(DisplayContext context)
        {
            this.context = context;
        }

        public void Ambient_On(bool on) => context.AmbientOn = on;
    }
}
