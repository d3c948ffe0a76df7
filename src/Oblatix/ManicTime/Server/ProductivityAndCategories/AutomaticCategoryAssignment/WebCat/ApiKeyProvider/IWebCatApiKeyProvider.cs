namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public interface IWebCatApiKeyProvider
{
    /// <summary>
    /// May give null, so callers must handle having no key.
    /// </summary>
    Task<string?> GetApiKeyAsync();
}
