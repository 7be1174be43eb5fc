using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The UI request types of the program by their names.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = typeof(RequestTypeCache).Assembly.GetTypes()
        .Where(a => a.GetCustomAttribute<UiRequestAttribute>(false) != null)
        .ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);

    public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);
}
