namespace Oblatix.ManicTime.Shared.ProductivityAndCategories;

/// <summary>
/// The productivity rating of an activity group; its values come from stored data, none is named
/// in this source.
/// </summary>
public enum ProductivityType
{
}
