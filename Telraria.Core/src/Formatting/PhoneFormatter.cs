/*
 * Groups the digits of a phone number. For example, "1234567890" becomes "(12) 3456-7890" and 11
 * digits become "(12) 34567-8901"; any other digit count returns the input unchanged, separators
 * included.
 */
using System.Linq;

namespace Telraria.Core.Formatting;

public static class PhoneFormatter
{
    public static string Format(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            10 => $"({digits.Substring(0, 2)}) {digits.Substring(2, 4)}-{digits.Substring(6)}",
            11 => $"({digits.Substring(0, 2)}) {digits.Substring(2, 5)}-{digits.Substring(7)}",
            _  => raw
        };
    }
}
