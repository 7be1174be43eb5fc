namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringCaseExtensions
{
    /// <summary>
    /// Lower-cases the first character: "RelatedActivityId" gives "relatedActivityId".
    /// </summary>
    public static string ToCamelCase(this string value)
    {
        return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// Upper-cases the first character: "relatedActivityId" gives "RelatedActivityId".
    /// </summary>
    public static string ToPascalCase(this string value)
    {
        return value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
    }
}
