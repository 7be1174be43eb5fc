using System.Collections.ObjectModel;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// Name-value pairs of an entity to create or update in a change log.
/// </summary>
public sealed class EntityValues : ReadOnlyDictionary<string, object>
{
    private EntityValues(IDictionary<string, object> values) : base(values)
    {
    }

    /// <summary>
    /// Keeps the pairs whose value is not null, a later pair of a name replacing an earlier one.
    /// </summary>
    /// <returns><c>null</c> when no value remains.</returns>
    public static EntityValues? CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var nonNull = new Dictionary<string, object>();
        foreach (var (name, value) in values)
        {
            if (value != null)
            {
                nonNull[name] = value;
            }
        }

        return nonNull.Count == 0 ? null : new EntityValues(nonNull);
    }
}
