// Stand-in for the licensing library's hidden table of numbers, which is not in this source and
// cannot be had. It holds no table: every id gives zero. Never fill it.
internal static class StateMixer
{
    public static int GetValue(int id) => 0;

    public static int ywt(int id) => GetValue(id);
}
