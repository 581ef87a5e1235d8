namespace Golems;

using System;

internal static class FileNames
{
    public const int MaxGroundId = 78;

    public const int MaxSpecialId = 79;

    public const string AdLibFileName = "ADLIB.DAT";

    public const string CustomVgaMainFileName = "CSTM.DAT";

    public const string GolemsVgaMainFileName = "GOLEMS.DAT";

    public const string OddTableFileName = "ODDTABLE.DAT";

    public const string VgaMainFileName = "MAIN.DAT";

    public static string GetGroundFileName(int id)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(id, MaxGroundId, nameof(id));
        // The id becomes one character counted up from '0', so id 3 gives GROUND3O.DAT.
        return $"GROUND{(char)('0' + id)}O.DAT";
    }

    public static string GetVgaGroundFileName(int id)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(id, MaxGroundId, nameof(id));
        return $"VGAGR{(char)('0' + id)}.DAT";
    }

    public static string GetVgaSpecialFileName(int id)
    {
        // Subtracting one in unchecked uint makes id 0 and negatives wrap to huge values, so a
        // single upper-bound check rejects them; id 1 yields VGASPEC0.DAT and id 79 VGASPEC~.DAT.
        var specialId = unchecked((uint)(id - 1));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(specialId, (uint)MaxSpecialId - 1, nameof(id));
        return $"VGASPEC{(char)('0' + specialId)}.DAT";
    }

    public static bool IsValidGroundId(byte id) => id <= MaxGroundId;

    /// <summary>
    /// Id 0 means no special graphics; it names no file.
    /// </summary>
    public static bool IsValidSpecialId(byte id) => id <= MaxSpecialId;

    /// <summary>
    /// The inverse of GetVgaSpecialFileName: VGASPEC0.DAT gives id 1. The match is exact, case
    /// included.
    /// </summary>
    public static bool TryParseVgaSpecialFileName(string fileName, out byte id)
    {
        const string prefix = "VGASPEC";
        const string suffix = ".DAT";
        id = 0;
        if (fileName.Length != prefix.Length + 1 + suffix.Length
            || !fileName.StartsWith(prefix, StringComparison.Ordinal)
            || !fileName.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        var specialId = fileName[prefix.Length] - '0';
        if (specialId < 0 || specialId >= MaxSpecialId)
        {
            return false;
        }

        id = (byte)(specialId + 1);
        return true;
    }
}
