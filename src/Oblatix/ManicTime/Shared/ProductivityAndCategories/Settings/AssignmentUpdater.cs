/*
 * Loads the custom category assignments from a settings updater into a list, edits that list in
 * memory and writes it back on commit. The factory obtains a new updater for each
 * AssignmentUpdater, which then owns and disposes it. Nothing reaches the updater until
 * CommitAsync sets the key and commits.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public record Assignment(int? UserId, string GroupKey, int? CategoryId);

public class AssignmentUpdaterFactory
{
    private readonly GlobalAppSettings _appSettings;

    public AssignmentUpdaterFactory(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// Opens the custom assignments of the current settings scope.
    /// </summary>
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        return new AssignmentUpdater(await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false));
    }
}

/// <summary>
/// Edits the custom assignments stored in the settings under "productivity.assignments".
/// </summary>
public sealed class AssignmentUpdater : IDisposable
{
    private const string Key = "productivity.assignments";
    private readonly IGlobalAppSettingsUpdater _updater;
    private readonly List<Assignment> _assignments;

    public AssignmentUpdater(IGlobalAppSettingsUpdater updater)
    {
        _updater = updater;
        // A missing key starts from an empty list, so committing then creates the key.
        _assignments = updater.Get<List<Assignment>>(Key) ?? new();
    }

    public void DeleteAll() => _assignments.Clear();

    /// <summary>
    /// Returns how many assignments were removed.
    /// </summary>
    public int DeleteRange(Func<Assignment, bool> predicate) => _assignments.RemoveAll(a => predicate(a));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        // Writes the whole list back, replacing what was stored, so committing after DeleteAll
        // stores an empty list.
        _updater.Set(Key, _assignments);
        return _updater.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Edits made after the last CommitAsync never reach the updater.
    /// </summary>
    public void Dispose() => _updater.Dispose();
}
