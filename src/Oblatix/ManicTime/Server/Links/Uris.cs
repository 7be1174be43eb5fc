/*
 * Builds absolute URLs for the server's API endpoints. Each public method passes a path relative
 * to "/api/" to CreateUri. CreateUri has the injected UrlHelper make that path absolute and then
 * appends a query string. Each query parameter's value is a "{name}" placeholder. Methods that
 * take query values replace those placeholders with real values before returning. Ids and keys go
 * into the path exactly as they are passed in.
 */
using System;
using System.Linq;
using System.Xml;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links;

public class Uris : IUris
{
    /// <summary>
    /// Turns the root-relative "/api/..." path built in CreateUri into an absolute URL.
    /// </summary>
    private readonly Web.UrlHelper _urlHelper;

    public Uris(Web.UrlHelper urlHelper)
    {
        _urlHelper = urlHelper;
    }

    public string Home()
    {
        // The empty path makes the URL end in "/api/".
        return CreateUri("");
    }

    public string Timelines()
    {
        return CreateUri("timelines");
    }

    public string Token()
    {
        return CreateUri("token");
    }

    public string Environments()
    {
        return CreateUri("environments");
    }

    public string Environment(string environmentId)
    {
        return CreateUri("environments/" + environmentId);
    }

    public string Screenshots()
    {
        return CreateUri("screenshots");
    }

    public string ScreenshotsEnvironment(string environmentId)
    {
        return CreateUri("screenshots/" + environmentId);
    }

    public string ScreenshotsByQuery(string environmentId)
    {
        return CreateUri("screenshots/" + environmentId + "/byquery");
    }

    public string ListScreenshots(string environmentId)
    {
        return CreateUri("screenshots/" + environmentId + "/list");
    }

    public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp)
    {
        // CreateUri returns something like
        // ".../api/screenshots/e1/list?updatedAfterTimestamp={updatedAfterTimestamp}", and Replace
        // then puts the caller's value in place of the placeholder.
        return CreateUri("screenshots/" + environmentId + "/list", "updatedAfterTimestamp").Replace(
            "{updatedAfterTimestamp}",
            updatedAfterTimestamp);
    }

    public string Screenshot(string environmentId, string fileName)
    {
        return CreateUri("screenshots/" + environmentId + "/" + fileName);
    }

    public string GenerateScreenshotThumbnails(string environmentId)
    {
        return CreateUri("screenshots/" + environmentId + "/generateThumbnails");
    }

    public string Timeline(string timelineKey)
    {
        return CreateUri("timelines/" + timelineKey);
    }

    public string TimelineChanges(string timelineKey)
    {
        return CreateUri("timelines/" + timelineKey + "/changes");
    }

    public string TimelineActivities(string timelineKey)
    {
        return CreateUri("timelines/" + timelineKey + "/activities");
    }

    public string TimelineActivityUpdates(string timelineKey)
    {
        return CreateUri("timelines/" + timelineKey + "/activityupdates");
    }

    public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime,
        RandomSequence updatedAfterTimestamp)
    {
        // Without a timestamp the URI carries only the time range.
        string updatedActivityUri = updatedAfterTimestamp == null
            ? CreateUri("timelines/" + timelineKey + "/activities", "fromTime", "toTime")
            : CreateUri("timelines/" + timelineKey + "/activities",
                "fromTime", "toTime", "updatedAfterTimestamp");
        // The Unspecified mode writes both times with no time-zone suffix. When the timestamp is
        // null, no "{updatedAfterTimestamp}" placeholder was added, so the final Replace with ""
        // changes nothing.
        return updatedActivityUri
            .Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
            .Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
            .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
    }

    public string TimelineProperties(string timelineKey)
    {
        return CreateUri("timelines/" + timelineKey + "/properties");
    }

    public string TagCombinationList()
    {
        return CreateUri("tagcombinationlist");
    }

    public string ClientState()
    {
        return CreateUri("clientState");
    }

    public string ClientSettings()
    {
        return CreateUri("clientSettings");
    }

    public string AvailableTagcombinationList()
    {
        return CreateUri("availabletagcombinationlist");
    }

    /// <summary>
    /// Example: CreateUri("timelines", "fromTime") asks for the absolute form of "/api/timelines"
    /// and appends "?fromTime={fromTime}".
    /// </summary>
    private string CreateUri(string path, params string[] parameters)
    {
        return _urlHelper.GetAbsoluteUrl("/api/" + path) + CreateParameters(parameters);
    }

    /// <summary>
    /// A null or empty list returns an empty string, so no lone "?" is appended. In the format
    /// string, the doubled braces are literal braces, so "fromTime" becomes "fromTime={fromTime}".
    /// Two names give "?fromTime={fromTime}&amp;toTime={toTime}".
    /// </summary>
    private static string CreateParameters(string[] parameters)
    {
        if (parameters == null || parameters.Length == 0)
        {
            return string.Empty;
        }

        return "?" + string.Join("&", parameters.Select(parameter => string.Format("{0}={{{0}}}", parameter)).ToArray());
    }
}
