using System.Reflection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost : IDisposable
{
    /// <summary>
    /// The address the server really listens on, once started.
    /// </summary>
    string? Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, ILoggerProvider loggerProvider) where TStartup : class;

    bool Start();

    void Stop(string reason);
}
