// Stand-in for nopCommerce, the host program (not on NuGet): product attribute combinations and the parser that finds them.
using System.Xml;
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductAttributeService
{
    /// <summary>
    /// The attribute combination with that SKU, or null.
    /// </summary>
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);

    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
}

public interface IProductAttributeParser
{
    /// <summary>
    /// The product's attribute combination whose attributes XML is the same as <paramref name="attributesXml"/>, or null.
    /// </summary>
    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
}

public class ProductAttributeService : IProductAttributeService
{
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;

    public ProductAttributeService(IRepository<ProductAttributeCombination> combinationRepository)
    {
        _combinationRepository = combinationRepository;
    }

    public Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return Task.FromResult<ProductAttributeCombination>(null);

        sku = sku.Trim();

        return Task.FromResult(_combinationRepository.Table
            .Where(combination => string.Equals(combination.Sku, sku, StringComparison.OrdinalIgnoreCase))
            .OrderBy(combination => combination.Id)
            .FirstOrDefault());
    }

    public Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination)
    {
        return _combinationRepository.UpdateAsync(combination);
    }
}

/// <summary>
/// Two attributes XML texts are the same when they are equal or, both parsed, have equal XML trees.
/// </summary>
public class ProductAttributeParser : IProductAttributeParser
{
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;

    public ProductAttributeParser(IRepository<ProductAttributeCombination> combinationRepository)
    {
        _combinationRepository = combinationRepository;
    }

    private static XElement TryParse(string xml)
    {
        try
        {
            return XElement.Parse(xml);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static bool AreSame(string xml, XElement parsed, string other)
    {
        if (string.Equals(xml.Trim(), other?.Trim(), StringComparison.Ordinal))
            return true;

        return parsed is not null && !string.IsNullOrWhiteSpace(other) && XNode.DeepEquals(parsed, TryParse(other));
    }

    public Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
    {
        ArgumentNullException.ThrowIfNull(product);

        if (string.IsNullOrWhiteSpace(attributesXml))
            return Task.FromResult<ProductAttributeCombination>(null);

        var parsed = TryParse(attributesXml);

        return Task.FromResult(_combinationRepository.Table
            .Where(combination => combination.ProductId == product.Id)
            .OrderBy(combination => combination.Id)
            .AsEnumerable()
            .FirstOrDefault(combination => AreSame(attributesXml, parsed, combination.AttributesXml)));
    }
}
