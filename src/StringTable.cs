/// <summary>
/// Stand-in for the obfuscator's string table. Its data is not in this source, so every lookup fails.
/// </summary>
internal static class StringTable
{
    public static string Get(int id) => throw new NotSupportedException($"StringTable is a stand-in: entry {id} is not in this source.");

    public static string xss(int id) => Get(id);
}

/// <summary>
/// Stand-in for the obfuscator's constant table. Its data is not in this source, so every lookup fails.
/// </summary>
internal static class ConstantTable
{
    public static int Get(int id) => throw new NotSupportedException($"ConstantTable is a stand-in: entry {id} is not in this source.");

    public static int xsy(int id) => Get(id);
}

internal record CharBytePair<TChar, TValue>(TChar Char, TValue Value);
