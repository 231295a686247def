namespace UICore.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// A value converter converting color hexadecimal code to white or black brush based on brightness.
    /// </summary>
    public class HexToContrastingColorConverter : IValueConverter
    {
        /// <summary>
        /// Both brushes are shared by every instance and every binding, so they are created once
        /// and frozen in the static constructor.
        /// </summary>
        private static readonly SolidColorBrush WhiteBrush = new SolidColorBrush(
            Colors.White);
        private static readonly SolidColorBrush BlackBrush = new SolidColorBrush(
            Colors.Black);

        /// <summary>
        /// Freezes the shared brushes.
        /// </summary>
        static HexToContrastingColorConverter()
        {
            // A frozen brush cannot be modified and can be used from threads other than the one
            // that created it, which matters because these static instances are shared.
            WhiteBrush.Freeze();
            BlackBrush.Freeze();
        }

        /// <summary>
        /// Converts hexadecimal color codes to suitable color (black or white) based on relative luminance.
        /// </summary>
        /// <param name="value">Hexadecimal color code string.</param>
        /// <param name="targetType">Color.</param>
        /// <param name="parameter">N/A.</param>
        /// <param name="culture">N/A.</param>
        /// <returns>White or Black brush, or an empty string for invalid input.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Normalize and validate the hex color value
            if (value is not string hex || string.IsNullOrWhiteSpace(hex))
            {
                // Invalid input yields an empty string rather than a brush, so the binding target
                // receives a value that is not a brush.
                return string.Empty;
            }

            // Surrounding whitespace is trimmed before the leading "#" is checked, so " #FFF " is
            // still accepted.
            hex = hex.Trim();

            // Remove leading # if present
            if (hex.StartsWith("#"))
            {
                hex = hex[1..];
            }

            // Handle 3-character hex (e.g., "F0A" -> "FF00AA")
            if (hex.Length == 3)
            {
                // Only the three-digit short form is expanded; a four-digit form falls through to
                // the length check and is rejected.
                hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
            }

            // Validate hex length
            if (hex.Length != 6 && hex.Length != 8)
            {
                return string.Empty;
            }

            // Use span for efficient substring operations (avoids allocations)
            ReadOnlySpan<char> hexSpan = hex;
            // In eight-digit input the first two digits are skipped as alpha, so transparency
            // never affects the result.
            int offset = hexSpan.Length == 8 ? 2 : 0;

            // Parse hex values using InvariantCulture for consistency
            if (!byte.TryParse(hexSpan.Slice(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) ||
                !byte.TryParse(hexSpan.Slice(offset + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) ||
                !byte.TryParse(hexSpan.Slice(offset + 4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
            {
                return string.Empty;
            }

            // Calculate relative luminance using WCAG formula
            // Returns white text for dark backgrounds (luminance <= threshold)
            // Returns black text for light backgrounds (luminance > threshold)
            return CalculateRelativeLuminance(r, g, b) > 0.4f
                ? BlackBrush
                : WhiteBrush;
        }

        /// <summary>Calculates perceived luminance using WCAG 2.1 formula.</summary>
        /// <param name="r">Red component (0-255).</param>
        /// <param name="g">Green component (0-255).</param>
        /// <param name="b">Blue component (0-255).</param>
        /// <returns>The relative luminance (0-1).</returns>
        private static float CalculateRelativeLuminance(byte r, byte g, byte b)
        {
            // Convert sRGB to linear RGB (perceptually accurate)
            float rLinear = Linearize(r / 255f);
            // Example: grey "#808080" gives 128 / 255 ≈ 0.502, which linearizes to about 0.216, so
            // its luminance is 0.216, which is at or below 0.4 and selects white.
            float gLinear = Linearize(g / 255f);
            float bLinear = Linearize(b / 255f);

            // Weighted sum (human eye most sensitive to green)
            return (0.2126f * rLinear) + (0.7152f * gLinear) + (0.0722f * bLinear);
        }

        /// <summary>
        /// Converts a color channel value from sRGB to linear RGB space.
        /// </summary>
        /// <remarks>This method implements the standard transformation for sRGB color values to linear
        /// space, which is essential for accurate color processing and rendering in many graphics applications.
        /// Input values outside the [0,1] range are not clamped or validated.</remarks>
        /// <param name="channel">The color channel value in sRGB space, where 0 represents no intensity and 1 represents full intensity.</param>
        /// <returns>The corresponding color channel value in linear RGB space.</returns>
        private static float Linearize(float channel)
        {
            // The curve is piecewise: channels at or below 0.04045 map linearly and brighter ones
            // follow the 2.4 power curve, so the two pieces meet near that point.
            return channel <= 0.04045f
                ? channel / 12.92f
                : (float)Math.Pow((channel + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>
        /// Back-conversion is not supported.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type for the conversion.</param>
        /// <param name="parameter">An optional parameter to use during the conversion.</param>
        /// <param name="culture">The culture information to use during the conversion.</param>
        /// <returns>Never returns.</returns>
        /// <exception cref="NotSupportedException">Always thrown to indicate that back-conversion is not supported.</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
