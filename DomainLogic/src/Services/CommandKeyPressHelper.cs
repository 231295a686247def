/*
 * Turns single key presses, given as key names such as "D5", "NumPad5", "OemPeriod" or "Back",
 * into edits of a command string the caller holds. There is one public handler each for a list of
 * up to three coordinates, a decimal number, an integer and free text. Each handler first refuses
 * modifier and function keys, then edits the string through the shared private helpers. For the
 * numeric kinds it puts the starting string back when the edit breaks that kind's rules. Partial
 * entries such as "", "-" or "0." are let through so a number can be typed key by key.
 */
using System;
using System.Linq;

namespace DomainLogic.Services
{
    public static class CommandKeyPressHelper
    {
        /// <summary>
        /// Exclusive bound on the absolute value of every parsed number: 999999999 passes,
        /// 1000000000 is rejected.
        /// </summary>
        private const double MaxAbsoluteValue = 1000000000d;

        /// <summary>
        /// Returns false only for disallowed keys and true for any other key, whether or not
        /// cmdString changed. Digit, minus and period keys edit only the segment after the last
        /// comma, and the comma key adds a separator. Afterwards the whole string is rechecked as
        /// at most three comma-separated segments.
        /// </summary>
        public static bool HandleCoordinateInput(string keycode, bool shiftPressed, bool ctrlPressed, bool altPressed, ref string cmdString)
        {
            if (IsDisallowedKey(keycode))
                return false;

            var original = cmdString;

            if (keycode == "Back")
            {
                if (!string.IsNullOrEmpty(cmdString))
                    cmdString = RemoveLastChar(cmdString);

                return true;
            }

            // Shift with the comma key is not a separator, so it goes to the else branch, matches
            // no digit and only runs the checks below.
            if (keycode == "Oemcomma" && !shiftPressed)
            {
                var commaCount = CountOccurrences(cmdString!, ',');
                var lastCommaIndex = cmdString!.LastIndexOf(',');
                var segment = lastCommaIndex >= 0 ? cmdString.Substring(lastCommaIndex + 1) : cmdString;

                // A comma is added only after a complete number, so "12" becomes "12,". For "",
                // "12,", "-" or "1,2,3" it is refused and the string stays as it was.
                if (!string.IsNullOrEmpty(cmdString) && !cmdString.EndsWith(',') && commaCount < 2 && IsValidCoordinateSegment(segment, allowIntermediate: false))
                {
                    cmdString += ",";
                    return true;
                }
            }
            else
            {
                var digit = TryGetDigitFromKeyCode(keycode);

                if (digit != '\0')
                {
                    // Splitting at the last comma lets a key act on the number being typed: "12,3"
                    // with D4 gives prefix "12," and segment "34".
                    var lastCommaIndex = cmdString.LastIndexOf(',');
                    var prefix = lastCommaIndex >= 0 ? cmdString.Substring(0, lastCommaIndex + 1) : string.Empty;
                    var segment = lastCommaIndex >= 0 ? cmdString.Substring(lastCommaIndex + 1) : cmdString;

                    // Minus flips the sign of this segment only, and a period on an empty segment
                    // becomes "0.", so "12," with OemPeriod yields "12,0.".
                    segment = ApplyNumericKey(segment, digit);
                    cmdString = IsValidCoordinateSegment(segment, allowIntermediate: true) ? prefix + segment : original;
                    return true;
                }
            }

            // Every path that has not returned ends here, including a refused comma and keys that
            // matched nothing. The string must hold at most two commas and three parts, or it is
            // reverted.
            var commasCount = CountOccurrences(cmdString!, ',');

            if (commasCount > 2)
            {
                cmdString = original;
                return true;
            }

            var split = cmdString!.Split(',');

            if (split.Length > 3)
            {
                cmdString = original;
                return true;
            }

            var endsWithComma = cmdString.EndsWith(',');

            for (var i = 0; i < split.Length; i++)
            {
                var isLast = i == split.Length - 1;
                // Only the segment still being typed may be partial. Earlier segments, and the
                // last one once a comma follows it, must parse as complete numbers, and an empty
                // part after a final comma is skipped, so "1,2," passes.
                var allowIntermediate = isLast && !endsWithComma;

                if (isLast && endsWithComma && string.IsNullOrEmpty(split[i]))
                    continue;

                if (!IsValidCoordinateSegment(split[i], allowIntermediate))
                {
                    cmdString = original;
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only for Back and for digit, minus and period keys. The string is still
        /// normalized or reverted below even when the key was not handled.
        /// </summary>
        public static bool HandleNumericInput(string keycode, bool shiftPressed, bool ctrlPressed, bool altPressed, ref string cmdString)
        {
            if (IsDisallowedKey(keycode))
                return false;

            var original = cmdString;
            var handled = false;

            if (keycode == "Back")
            {
                if (!string.IsNullOrEmpty(cmdString))
                {
                    // These strings arise when a period was pressed on "" or "-" and
                    // ApplyNumericKey added a "0", so one Back removes that zero along with the
                    // period.
                    if (cmdString! == "0.")
                        cmdString = "";
                    else if (cmdString == "-0.")
                        cmdString = "-";
                    else
                        cmdString = RemoveLastChar(cmdString);
                }

                handled = true;
            }
            else
            {
                var digit = TryGetDigitFromKeyCode(keycode);

                if (digit != '\0')
                {
                    cmdString = ApplyNumericKey(cmdString!, digit);
                    handled = true;
                }
            }

            if (IsIntermediateNumericInput(cmdString!))
                return handled;

            // Values such as "0.05" are kept as typed when they parse, since the nonzero rule
            // below would reject "0." or "0.0".
            if (cmdString!.StartsWith("0.") || cmdString!.StartsWith("-0."))
            {
                if (double.TryParse(cmdString!, out _))
                    return handled;
            }

            // Any other value must parse to a finite nonzero number under the bound, or the key is
            // undone. For example "0" then D0 gives "00", which parses to zero and is reverted to
            // "0".
            if (double.TryParse(cmdString!, out var value) && value != 0 && !double.IsNaN(value) && !double.IsNegativeInfinity(value) && !double.IsPositiveInfinity(value) && Math.Abs(value) < MaxAbsoluteValue)
            {
                // A string without a period is rewritten from its parsed value, so "-05" becomes
                // "-5". A trailing period is kept after the rewritten value, while "1.50" stays as
                // typed.
                if (cmdString.EndsWith('.'))
                    cmdString = value + ".";
                else if (!cmdString.Contains('.'))
                    cmdString = value.ToString();
            }
            else
            {
                cmdString = original;
            }

            return handled;
        }

        public static bool HandleIntegerInput(string keycode, bool shiftPressed, bool ctrlPressed, bool altPressed, ref string cmdString)
        {
            if (IsDisallowedKey(keycode))
                return false;

            var original = cmdString;
            var handled = false;

            if (keycode == "Back")
            {
                if (!string.IsNullOrEmpty(cmdString))
                    cmdString = RemoveLastChar(cmdString);

                handled = true;
            }
            else
            {
                var digit = TryGetDigitFromKeyCode(keycode);

                if (digit != '\0')
                {
                    // Minus toggles a leading sign. A period is appended like a digit, so "12."
                    // fails int parsing and is reverted to "12", though handled is still true.
                    if (digit == '-')
                        cmdString = ToggleSign(cmdString!);
                    else
                        cmdString += digit;

                    handled = true;
                }
            }

            if (IsIntermediateNumericInput(cmdString!))
                return handled;

            // Parsing also normalizes, so "-05" becomes "-5", and values outside the int range
            // fail TryParse and are reverted.
            if (int.TryParse(cmdString!, out var value) && Math.Abs((double)value) < MaxAbsoluteValue)
                cmdString = value.ToString();
            else
                cmdString = original;

            return handled;
        }

        /// <summary>
        /// Appends whatever character the key produces with no format check. Returns false and
        /// leaves the string unchanged for keys without one; ctrl and alt are ignored.
        /// </summary>
        public static bool HandleTextInput(string keycode, bool shiftPressed, bool ctrlPressed, bool altPressed, ref string cmdString)
        {
            if (IsDisallowedKey(keycode))
                return false;

            if (keycode == "Back")
            {
                if (!string.IsNullOrEmpty(cmdString))
                    cmdString = RemoveLastChar(cmdString);

                return true;
            }

            var c = TryGetCharFromKeyArgs(keycode, shiftPressed);

            if (c != '\0')
            {
                cmdString += c;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the same key test as HandleTextInput without changing any string.
        /// </summary>
        public static bool IsHandledSymbolOrCharKey(string keycode, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            if (IsDisallowedKey(keycode))
                return false;

            if (keycode == "Back")
                return true;

            var c = TryGetCharFromKeyArgs(keycode, shiftPressed);

            if (c != '\0')
                return true;

            return false;
        }

        /// <summary>
        /// With allowIntermediate the six partial forms pass without parsing; otherwise the text
        /// must parse to a finite number under the bound, so "-" fails.
        /// </summary>
        private static bool IsValidCoordinateSegment(string segment, bool allowIntermediate)
        {
            if (allowIntermediate)
            {
                if (string.IsNullOrEmpty(segment) || segment == "-" || segment == "0" || segment == "-0" || segment == "0." || segment == "-0.")
                    return true;
            }

            if (!double.TryParse(segment, out var value))
                return false;

            return !double.IsNaN(value) && !double.IsNegativeInfinity(value) && !double.IsPositiveInfinity(value) && Math.Abs(value) < MaxAbsoluteValue;
        }

        private static bool IsIntermediateNumericInput(string value)
        {
            return string.IsNullOrEmpty(value) || value == "-" || value == "0" || value == "-0";
        }

        private static string ToggleSign(string value)
        {
            if (!value.StartsWith('-'))
                return "-" + value;

            return value.Substring(1);
        }

        private static string RemoveLastChar(string value)
        {
            if (!string.IsNullOrEmpty(value))
                value = value.Remove(value.Length - 1);
            return value;
        }

        /// <summary>
        /// A second period is still appended here, and callers' parse checks reject strings such as
        /// "1.2.".
        /// </summary>
        private static string ApplyNumericKey(string value, char key)
        {
            if (key == '-')
                return ToggleSign(value);

            if (key == '.')
            {
                if (value.Length == 0)
                    value = "0";
                else if (value == "-")
                    value = "-0";
            }

            return value + key;
        }

        private static int CountOccurrences(string value, char target)
        {
            var count = 0;

            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == target)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Without Shift, the top-row and numpad digit keys give digits. With Shift, top-row keys
        /// give their symbols and numpad keys give '\0'. Letters are upper case only while Shift is
        /// held.
        /// </summary>
        private static char TryGetCharFromKeyArgs(string keycode, bool shiftPressed)
        {
            if (string.IsNullOrWhiteSpace(keycode))
                return '\0';

            var key = keycode.Trim();

            if (!shiftPressed)
            {
                if (key.Length == 2 && key[0] == 'D' && key[1] >= '0' && key[1] <= '9')
                    return key[1];

                if (key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && key.Length == 7 && key[6] >= '0' && key[6] <= '9')
                    return key[6];
            }
            else
            {
                var shiftedSymbol = GetSymbolFromShiftNumber(key);

                if (shiftedSymbol != '\0')
                    return shiftedSymbol;
            }

            if (key.Length == 1 && key[0] >= 'A' && key[0] <= 'Z')
            {
                var letter = key[0];

                return shiftPressed ? char.ToUpperInvariant(letter) : char.ToLowerInvariant(letter);
            }

            var symbol = GetSymbolFromSymbolKeys(key, shiftPressed);

            if (symbol != '\0')
                return symbol;

            return '\0';
        }

        /// <summary>
        /// Ignores Shift, so the main and numpad minus and period keys always count as numeric and
        /// give '-' and '.'.
        /// </summary>
        private static char TryGetDigitFromKeyCode(string keycode)
        {
            if (string.IsNullOrWhiteSpace(keycode))
                return '\0';

            var key = keycode.Trim();

            if (key.Length == 2 && key[0] == 'D' && key[1] >= '0' && key[1] <= '9')
                return key[1];

            if (key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && key.Length == 7 && key[6] >= '0' && key[6] <= '9')
                return key[6];

            if (key == "OemMinus" || key == "Subtract")
                return '-';

            if (key == "OemPeriod" || key == "Decimal")
                return '.';

            return '\0';
        }

        private static char GetSymbolFromShiftNumber(string keycode)
        {
            return keycode switch
            {
                "D0" => ')',
                "D1" => '!',
                "D2" => '@',
                "D3" => '#',
                "D4" => '$',
                "D5" => '%',
                "D6" => '^',
                "D7" => '&',
                "D8" => '*',
                "D9" => '(',
                _ => '\0'
            };
        }

        private static char GetSymbolFromSymbolKeys(string keycode, bool shiftPressed)
        {
            return keycode switch
            {
                "OemMinus" => shiftPressed ? '_' : '-',
                "Oemplus" => shiftPressed ? '+' : '=',
                "OemOpenBrackets" => shiftPressed ? '{' : '[',
                "OemCloseBrackets" => shiftPressed ? '}' : ']',
                "Oemcomma" => shiftPressed ? '<' : ',',
                "OemPeriod" => shiftPressed ? '>' : '.',
                "OemQuestion" => shiftPressed ? '?' : '/',
                "OemQuotes" => shiftPressed ? '"' : '\'',
                "OemSemicolon" => shiftPressed ? ':' : ';',
                "OemBackslash" => shiftPressed ? '|' : '\\',
                "Oem5" => shiftPressed ? '|' : '\\',
                "Oem3" => shiftPressed ? '~' : '`',
                "Space" => ' ',
                "Divide" => '/',
                "Multiply" => '*',
                "Subtract" => '-',
                "Add" => '+',
                "Decimal" => '.',
                _ => '\0'
            };
        }

        /// <summary>
        /// Refuses blank names, names starting with Shift, Control or Alt, and F followed by an
        /// integer such as "F5". The letter key "F" passes because its empty suffix does not parse.
        /// </summary>
        private static bool IsDisallowedKey(string keycode)
        {
            if (string.IsNullOrWhiteSpace(keycode))
                return true;

            var key = keycode.Trim();

            return key.StartsWith("Shift", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Control", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Alt", StringComparison.OrdinalIgnoreCase) || (key.StartsWith("F", StringComparison.OrdinalIgnoreCase) && int.TryParse(key.Substring(1), out _));
        }
    }
}
