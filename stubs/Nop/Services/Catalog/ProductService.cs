// Stand-in for nopCommerce, the host program (not on NuGet): the product service, reading the product repository.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    /// <summary>
    /// The product (not deleted) with that SKU, or null.
    /// </summary>
    Task<Product> GetProductBySkuAsync(string sku);

    Task UpdateProductAsync(Product product);

    /// <summary>
    /// Records a change of the stock quantity of a product (or of one of its combinations).
    /// </summary>
    Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null);

    /// <summary>
    /// The SKU of the attribute combination the attributes XML selects, else the product's SKU.
    /// </summary>
    Task<string> FormatSkuAsync(Product product, string attributesXml = null);

    /// <summary>
    /// The manufacturer part number of the attribute combination the attributes XML selects, else the product's.
    /// </summary>
    Task<string> FormatMpnAsync(Product product, string attributesXml = null);

    /// <summary>
    /// The GTIN of the attribute combination the attributes XML selects, else the product's.
    /// </summary>
    Task<string> FormatGtinAsync(Product product, string attributesXml = null);
}

public class ProductService : IProductService
{
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;

    public ProductService(IProductAttributeParser productAttributeParser,
        IRepository<Product> productRepository,
        IRepository<StockQuantityHistory> stockQuantityHistoryRepository)
    {
        _productAttributeParser = productAttributeParser;
        _productRepository = productRepository;
        _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
    }

    private async Task<string> FormatAsync(Product product, string attributesXml,
        Func<ProductAttributeCombination, string> combinationValue, Func<Product, string> productValue)
    {
        ArgumentNullException.ThrowIfNull(product);

        var combination = string.IsNullOrEmpty(attributesXml)
            ? null
            : await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);

        var value = combination is null ? null : combinationValue(combination);

        return string.IsNullOrEmpty(value) ? productValue(product) : value;
    }

    public Task<Product> GetProductByIdAsync(int productId)
    {
        return _productRepository.GetByIdAsync(productId);
    }

    public Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return Task.FromResult<Product>(null);

        sku = sku.Trim();

        return Task.FromResult(_productRepository.Table
            .Where(product => !product.Deleted && string.Equals(product.Sku, sku, StringComparison.OrdinalIgnoreCase))
            .OrderBy(product => product.Id)
            .FirstOrDefault());
    }

    public Task UpdateProductAsync(Product product)
    {
        return _productRepository.UpdateAsync(product);
    }

    public Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        return _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
        {
            ProductId = product.Id,
            CombinationId = combinationId,
            WarehouseId = warehouseId > 0 ? warehouseId : null,
            QuantityAdjustment = quantityAdjustment,
            StockQuantity = stockQuantity,
            Message = message,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public Task<string> FormatSkuAsync(Product product, string attributesXml = null)
    {
        return FormatAsync(product, attributesXml, combination => combination.Sku, p => p.Sku);
    }

    public Task<string> FormatMpnAsync(Product product, string attributesXml = null)
    {
        return FormatAsync(product, attributesXml, combination => combination.ManufacturerPartNumber, p => p.ManufacturerPartNumber);
    }

    public Task<string> FormatGtinAsync(Product product, string attributesXml = null)
    {
        return FormatAsync(product, attributesXml, combination => combination.Gtin, p => p.Gtin);
    }
}
