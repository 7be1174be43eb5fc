/*
 * Supplies the WebCat API key asynchronously; the container picks the implementation.
 */
namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public interface IWebCatApiKeyProvider
{
    Task<string> GetApiKeyAsync();
}
