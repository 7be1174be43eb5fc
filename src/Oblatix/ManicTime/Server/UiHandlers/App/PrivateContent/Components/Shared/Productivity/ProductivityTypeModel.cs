namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Shared.Productivity;

/// <summary>
/// A productivity type on the wire, as its integer value.
/// </summary>
public record ProductivityTypeModel(int Value);
