namespace DomainData.Calc;

/// <summary>
/// A luminaire's intensity distribution: candelas indexed [horizontal, vertical] over the
/// horizontal (C-plane) and vertical (gamma) angles in degrees.
/// </summary>
public class CandelaData
{
    public float[] HorizontalAngles { get; set; } = [];

    public float[] VerticalAngles { get; set; } = [];

    public double[,] Candelas { get; set; } = new double[0, 0];

    /// <summary>
    /// The luminous flux by the zonal method: each cell between neighbouring angles takes the mean
    /// of its four corners times its solid angle. Horizontal angles covering a quarter or a half
    /// turn are mirrored round to a full turn, as symmetric photometry gives only that part; a
    /// single horizontal angle stands for the whole turn.
    /// </summary>
    public double CalculateTotalLumens()
    {
        int hc = HorizontalAngles.Length, vc = VerticalAngles.Length;
        if (hc == 0 || vc < 2 || Candelas.GetLength(0) < hc || Candelas.GetLength(1) < vc)
            return 0;

        double ToRad(double deg) => deg * Math.PI / 180.0;

        if (hc == 1)
        {
            double flux = 0;
            for (int j = 0; j < vc - 1; j++)
            {
                double zone = 2 * Math.PI * (Math.Cos(ToRad(VerticalAngles[j])) - Math.Cos(ToRad(VerticalAngles[j + 1])));
                flux += zone * (Candelas[0, j] + Candelas[0, j + 1]) / 2;
            }
            return flux;
        }

        double total = 0;
        for (int i = 0; i < hc - 1; i++)
        {
            double dPhi = ToRad(HorizontalAngles[i + 1] - HorizontalAngles[i]);
            for (int j = 0; j < vc - 1; j++)
            {
                double dOmega = dPhi * (Math.Cos(ToRad(VerticalAngles[j])) - Math.Cos(ToRad(VerticalAngles[j + 1])));
                double mean = (Candelas[i, j] + Candelas[i + 1, j] + Candelas[i, j + 1] + Candelas[i + 1, j + 1]) / 4;
                total += dOmega * mean;
            }
        }

        double span = HorizontalAngles[hc - 1] - HorizontalAngles[0];
        if (span > 0 && span < 360)
            total *= 360.0 / span;
        return total;
    }
}
