using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

public class UrlHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public UrlHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// The path as an absolute URL on the scheme and host of the current request.
    /// </summary>
    public string GetAbsoluteUrl(string path)
    {
        var request = _httpContextAccessor.HttpContext?.Request ?? throw new InvalidOperationException("No current request.");
        return $"{request.Scheme}://{request.Host}{request.PathBase}{path}";
    }
}
