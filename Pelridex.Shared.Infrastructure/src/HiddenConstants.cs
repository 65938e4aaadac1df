/// <summary>
/// The code hides some of its constants behind these lookups. They are not decoded here: each returns
/// its type's default.
/// </summary>
internal static class IntConstants
{
    public static int ahf(int key) => default;
}

internal static class StringLookup
{
    public static string agz(int key) => default;
}
