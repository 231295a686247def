using System.Diagnostics;

namespace Display.Profiling
{
    /// <summary>Times draws of the render window.</summary>
    internal class Profiling
    {
        /// <summary>Milliseconds per call of draw, averaged over frames calls.</summary>
        internal double Time(System.Action draw, int frames)
        {
            if (frames <= 0)
                return 0.0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            for (int i = 0; i < frames; i++)
                draw();
            stopwatch.Stop();
            return stopwatch.Elapsed.TotalMilliseconds / frames;
        }
    }
}
