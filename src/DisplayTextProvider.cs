/// <summary>
/// Supplies display label text through GetLabel, which returns a constant value.
/// </summary>
internal class DisplayTextProvider
{
    public string GetLabel()
    {
        return "";
    }
}
