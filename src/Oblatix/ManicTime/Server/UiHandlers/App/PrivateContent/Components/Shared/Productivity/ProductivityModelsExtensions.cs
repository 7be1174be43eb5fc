using Oblatix.ManicTime.Shared.ProductivityAndCategories;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Shared.Productivity;

public static class ProductivityModelsExtensions
{
    /// <summary>
    /// Null stays null: a group without a productivity rating has no model.
    /// </summary>
    public static ProductivityTypeModel? ToProductivityTypeModel(this ProductivityType? productivityType)
    {
        return productivityType == null ? null : new ProductivityTypeModel((int)productivityType.Value);
    }
}
