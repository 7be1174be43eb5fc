// Stand-in for the licensing library's hidden string table, which is not in this source and cannot
// be had. It holds no table: every id gives the empty string. Never fill it.
internal static class StringTable
{
    public static string GetString(int id) => "";

    public static string ywn(int id) => GetString(id);
}
