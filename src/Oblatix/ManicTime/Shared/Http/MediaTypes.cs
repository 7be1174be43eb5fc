/*
 * The JSON media type, named once so that callers reuse it.
 */
namespace Oblatix.ManicTime.Shared.Http;

public static class MediaTypes
{
    public const string ApplicationJson = "application/json";
}
