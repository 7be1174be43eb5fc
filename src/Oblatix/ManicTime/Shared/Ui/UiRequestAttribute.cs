namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Anonymous,
    SignedIn,
}

/// <summary>
/// Marks a UI request type and who may send it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}
