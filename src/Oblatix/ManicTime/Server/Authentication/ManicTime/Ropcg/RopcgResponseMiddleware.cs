/*
 * Runs after the rest of the pipeline. For a 401 response that has not started and whose
 * WWW-Authenticate header is exactly Bearer, it writes a body: a V3HomeResource with a single
 * manictime/token link to the token URI. The body is serialised by the Newtonsoft JSON output
 * formatter taken from the MVC options. The content type comes from the request's Accept header,
 * or its Content-Type header if Accept is missing, when a listed value matches one the formatter
 * supports.
 */
using System.Linq;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgResponseMiddleware(RequestDelegate next)
{
    private readonly RequestDelegate _next = next;

    public async Task Invoke(
        HttpContext context,
        IUris uris,
        IOptions<MvcOptions> options,
        IHttpResponseStreamWriterFactory writerFactory)
    {
        await _next(context);

        // The whole header value is compared, so "Bearer error=..." or several header values do
        // not match.
        if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer")
        {
            var response = context.Response;
            // Once the response has started, its headers can no longer change, so nothing is
            // written in that case.
            if (response is { StatusCode: StatusCodes.Status401Unauthorized, HasStarted: false })
            {
                var value = new V3HomeResource
                {
                    Links =
                    [
                        V3Link.Create("manictime/token", uris.Token()),
                    ],
                };
                // First throws InvalidOperationException if no Newtonsoft JSON output formatter is
                // registered.
                var outputFormatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>()
                    .First();

                var writeContext = new OutputFormatterWriteContext(
                    context.Response.HttpContext,
                    writerFactory.CreateWriter,
                    typeof(V3HomeResource),
                    value);

                // Only the first header value is used; if neither header is present, the empty
                // string matches no media type.
                var acceptValue = context.Request.Headers[HeaderNames.Accept].FirstOrDefault()
                    ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault()
                    ?? "";

                // Each comma-separated entry is compared whole. For example, "application/json;
                // charset=utf-8" does not equal "application/json".
                var mediaTypes = acceptValue.Split(',').Select(a => a.Trim());
                // The first supported media type that appears in the header is taken, for example
                // "application/json" when both it and "text/json" are named.
                var mediaType = outputFormatter.SupportedMediaTypes.FirstOrDefault(
                    a => mediaTypes.Any(c => c.Equals(a, StringComparison.OrdinalIgnoreCase)));

                // When nothing matches, for example with Accept "text/html", ContentType stays
                // unset.
                if (mediaType != null)
                    writeContext.ContentType = new StringSegment(mediaType);

                await outputFormatter.WriteAsync(writeContext);
            }
        }
    }
}
