using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public enum ServerUserOperation
{
    Delete,
    Deactivate,
    Activate,
    Lock,
    Unlock,
    ResetPassword,
    ChangeEmail,
}

/// <summary>
/// What the current user may do to a user: never delete, deactivate or lock itself; an archived
/// user can only be activated while a seat is free, or deleted; the sign-in operations need the
/// built-in authentication type and a user of that type.
/// </summary>
public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimit;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimit = isUserCountBelowLicenseLimit;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var isCurrentUser = user.UserId == _currentUserId;
        var operations = new HashSet<ServerUserOperation>();
        if (!isCurrentUser)
        {
            operations.Add(ServerUserOperation.Delete);
        }

        if (user.Archived)
        {
            if (_isUserCountBelowLicenseLimit)
            {
                operations.Add(ServerUserOperation.Activate);
            }
            return operations;
        }

        if (!isCurrentUser)
        {
            operations.Add(ServerUserOperation.Deactivate);
        }

        if (_authenticationType == "ManicTime" && user.UserType == "ManicTime")
        {
            operations.Add(ServerUserOperation.ChangeEmail);
            if (user.LockSecret != null)
            {
                operations.Add(ServerUserOperation.Unlock);
            }
            else
            {
                operations.Add(ServerUserOperation.ResetPassword);
                if (!isCurrentUser)
                {
                    operations.Add(ServerUserOperation.Lock);
                }
            }
        }
        return operations;
    }
}

/// <summary>
/// Builds the allowed operations of many users with one builder.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}
