/*
 * Recognises one fixed text format for perceptual hashes, and treats two hashes as matching only
 * when both have that format and are ordinally identical.
 */
using System;

namespace BetterClip.Service.Data;

public static class ClipPerceptualHashPolicy
{
    private const string Version2Prefix = "v2:";
    /// <summary>
    /// The three prefix characters, two uppercase hex characters and a colon fill positions 0 to 5,
    /// which leaves 64 binary digits in positions 6 to 69.
    /// </summary>
    private const int Version2Length = 70;

    public static bool Matches(string? existing, string? captured)
        => IsVersion2(existing) && IsVersion2(captured) &&
            string.Equals(existing, captured, StringComparison.Ordinal);

    public static bool IsVersion2(string? value)
    {
        if (value is null || value.Length != Version2Length ||
            !value.StartsWith(Version2Prefix, StringComparison.Ordinal) ||
            !IsUpperHex(value[3]) || !IsUpperHex(value[4]) || value[5] != ':')
        {
            return false;
        }
        for (var i = 6; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch != '0' && ch != '1')
                return false;
        }
        return true;
    }

    private static bool IsUpperHex(char value)
        => value is >= '0' and <= '9' || value is >= 'A' and <= 'F';

}
