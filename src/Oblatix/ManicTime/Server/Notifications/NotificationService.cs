/*
 * Keeps per-user notifications in the notifications collection, keyed by the string of Id.
 * DeleteAllForUser removes every notification whose UserId matches and changes nothing for a user
 * who has none.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId, string Text);

public class NotificationService : DocumentCollection<Notification>
{
    public NotificationService(DocumentDatabase database) : base(database, "notifications")
    {
    }

    protected override string GetId(Notification document) => document.Id.ToString();

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        return DeleteWhereAsync(a => a.UserId == userId, cancellationToken);
    }
}
