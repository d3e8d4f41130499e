// Stand-in for nopCommerce, the host program (not on NuGet): products, attribute combinations and stock history.
namespace Nop.Core.Domain.Catalog;

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}

public class Product : BaseEntity
{
    public string Name { get; set; }

    public string ShortDescription { get; set; }

    public string Sku { get; set; }

    public string ManufacturerPartNumber { get; set; }

    public string Gtin { get; set; }

    public decimal Price { get; set; }

    public int TaxCategoryId { get; set; }

    public int VendorId { get; set; }

    public int WarehouseId { get; set; }

    /// <summary>
    /// This stub keeps the enum in an ordinary property with no number behind it, unlike
    /// nopCommerce, which stores ManageInventoryMethodId as an int and reads and writes this
    /// property through it.
    /// </summary>
    public ManageInventoryMethod ManageInventoryMethod { get; set; }

    public bool UseMultipleWarehouses { get; set; }

    public int StockQuantity { get; set; }

    public bool Deleted { get; set; }
}

public class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }

    public string AttributesXml { get; set; }

    public string Sku { get; set; }

    public string ManufacturerPartNumber { get; set; }

    public string Gtin { get; set; }

    public int StockQuantity { get; set; }

    public decimal? OverriddenPrice { get; set; }
}

/// <summary>
/// A change of a product's (or combination's) stock quantity, with the reason.
/// </summary>
public class StockQuantityHistory : BaseEntity
{
    public int ProductId { get; set; }

    public int? CombinationId { get; set; }

    public int? WarehouseId { get; set; }

    public int QuantityAdjustment { get; set; }

    public int StockQuantity { get; set; }

    public string Message { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
