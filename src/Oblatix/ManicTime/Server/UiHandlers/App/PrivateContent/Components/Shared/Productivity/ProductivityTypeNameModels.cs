/*
 * Declares an empty record type with no members.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Shared.Productivity;

public record ProductivityTypeNameModels;
