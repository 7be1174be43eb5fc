/*
 * Decides whether an HTTP request should get debug logging. Create builds the matcher from the
 * logging settings: it parses IP addresses (skipping invalid ones with a warning) and path
 * patterns, and copies the device-name and environment-id lists into sets. IsMatch first requires
 * debug logging to be on, either globally or for requests carrying an X-Request-ID header. After
 * that, every configured filter must pass: remote address, path, device-name header and
 * environment-id header. A filter left null is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Logging;

public class RequestMatcher
{
    /// <summary>
    /// Called on every IsMatch, so the global switch can change at run time without rebuilding the
    /// matcher.
    /// </summary>
    private readonly Func<bool> _debugLogEnabled;
    private readonly bool _logAllDebugRequests;
    /// <summary>
    /// Null means no address filter. An empty set rejects every request, because Contains never
    /// succeeds; the same holds for the other filter sets and for an empty path array.
    /// </summary>
    private readonly IReadOnlySet<IPAddress>? _addresses;
    private readonly IReadOnlySet<string>? _deviceNames;
    private readonly IReadOnlySet<string>? _environmentIds;
    private readonly RequestMatcherPath[] _paths;

    public RequestMatcher(
        Func<bool> debugLogEnabled,
        bool logAllDebugRequests,
        IReadOnlySet<IPAddress>? addresses,
        IReadOnlySet<string>? deviceNames,
        IReadOnlySet<string>? environmentIds,
        RequestMatcherPath[] paths)
    {
        _debugLogEnabled = debugLogEnabled;
        _logAllDebugRequests = logAllDebugRequests;
        _addresses = addresses;
        _deviceNames = deviceNames;
        _environmentIds = environmentIds;
        _paths = paths;
    }

    /// <summary>
    /// If every configured address is invalid, the result is an empty set, which matches no
    /// request, rather than null, which would match all. Null Paths stays null and so disables the
    /// path filter.
    /// </summary>
    public static RequestMatcher Create(
        Func<bool> debugLogEnabled,
        RequestLoggingSettings requestLoggingSettings,
        ILogger<RequestMatcher> logger)
    {
        return new RequestMatcher(
            debugLogEnabled,
            requestLoggingSettings.LogAllDebugRequests,
            requestLoggingSettings.Addresses == null
                ? null
                : TryParse(requestLoggingSettings.Addresses).ToHashSet(),
            requestLoggingSettings.DeviceNames?.ToHashSet(),
            requestLoggingSettings.EnvironmentIds?.ToHashSet(),
            requestLoggingSettings.Paths?.Select(RequestMatcherPath.Parse).ToArray()!);

        // The iterator is lazy; ToHashSet in Create enumerates it, so warnings are logged while
        // the matcher is built, one per invalid entry.
        IEnumerable<IPAddress> TryParse(IEnumerable<string> settingsAddresses)
        {
            foreach (string address in settingsAddresses)
            {
                if (IPAddress.TryParse(address, out IPAddress? ip))
                {
                    yield return ip;
                    continue;
                }

                logger.LogWarning("Invalid IP address {address}. It will be ignored", address);
            }
        }
    }

    public bool IsMatch(HttpContext context)
    {
        // && binds tighter than ||, so this reads as: global debug on, or (log-all enabled and the
        // request has an X-Request-ID header).
        bool debugLogRequests =
            _debugLogEnabled() || _logAllDebugRequests && context.Request.Headers.ContainsKey("X-Request-ID");

        if (!debugLogRequests)
        {
            return false;
        }

        // When an address filter exists, a connection with no known remote IP is rejected.
        if (_addresses != null
            && (context.Connection.RemoteIpAddress == null
                || !_addresses.Contains(context.Connection.RemoteIpAddress)))
        {
            return false;
        }

        // Trailing slashes are trimmed from the request path, so "/api/x/" is compared as
        // "/api/x", matching how Parse stores patterns.
        if (_paths != null && Array.Find(_paths, path => path.Matches(((string)context.Request.Path).TrimEnd('/'))) == null)
        {
            return false;
        }

        if (_deviceNames != null)
        {
            // A missing header fails the device filter. A header with several values is converted
            // to one comma-joined string, so it will not equal a single listed name.
            if (!context.Request.Headers.TryGetValue("ManicTime-Env-DeviceSystemName", out var deviceNameValue))
            {
                return false;
            }

            if (!_deviceNames.Contains(deviceNameValue.ToString()))
            {
                return false;
            }
        }

        if (_environmentIds != null)
        {
            if (!context.Request.Headers.TryGetValue("ManicTime-Env-EnvironmentId", out var environmentIdValue))
            {
                return false;
            }

            if (!_environmentIds.Contains(environmentIdValue.ToString()))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Path is the pattern with trailing slashes trimmed, used for exact comparison. StartsWithPath is
/// set only for patterns ending in '*'.
/// </summary>
public record RequestMatcherPath(string Path, string? StartsWithPath)
{
    public static RequestMatcherPath Parse(string path)
    {
        if (path.Length > 0 && path[^1] == '*')
        {
            return new RequestMatcherPath(path[..^1].TrimEnd('/'), path[..^1]);
        }

        return new RequestMatcherPath(path.TrimEnd('/'), StartsWithPath: null);
    }

    public bool Matches(string path)
    {
        return Path == path || StartsWithPath != null && path.StartsWith(StartsWithPath);
    }
}
