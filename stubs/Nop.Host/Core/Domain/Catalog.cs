// Stand-in for the shop host: catalog entities (Nop.Core.Domain.Catalog).
namespace Nop.Core.Domain.Catalog;

/// <summary>A product.</summary>
public class Product : BaseEntity
{
    public string Name { get; set; }
    public string Sku { get; set; }
    public string Gtin { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public int ProductTypeId { get; set; }
    public int TaxCategoryId { get; set; }
    public decimal Price { get; set; }
    public decimal ProductCost { get; set; }
    public decimal Weight { get; set; }
    public int StockQuantity { get; set; }
    public int ManageInventoryMethodId { get; set; }
    public int LowStockActivityId { get; set; }
    public int OrderMinimumQuantity { get; set; }
    public int OrderMaximumQuantity { get; set; }
    public bool IsShipEnabled { get; set; }
    public bool VisibleIndividually { get; set; }
    public bool Published { get; set; }
    public bool DisableBuyButton { get; set; }
    public bool Deleted { get; set; }
    public DateTime? AvailableStartDateTimeUtc { get; set; }
    public DateTime? AvailableEndDateTimeUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public ProductType ProductType { get => (ProductType)ProductTypeId; set => ProductTypeId = (int)value; }
    public ManageInventoryMethod ManageInventoryMethod { get => (ManageInventoryMethod)ManageInventoryMethodId; set => ManageInventoryMethodId = (int)value; }
    public LowStockActivity LowStockActivity { get => (LowStockActivity)LowStockActivityId; set => LowStockActivityId = (int)value; }
}

/// <summary>A stocked combination of attribute values of a product.</summary>
public class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }
    public string AttributesXml { get; set; }
    public string Sku { get; set; }
    public string Gtin { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public int StockQuantity { get; set; }
    public decimal? OverriddenPrice { get; set; }
}

/// <summary>An attribute (e.g. "Colour").</summary>
public class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
}

/// <summary>An attribute used by a product.</summary>
public class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
}

/// <summary>A value of a product's attribute.</summary>
public class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }
    public string Name { get; set; }
    public decimal PriceAdjustment { get; set; }
    public bool PriceAdjustmentUsePercentage { get; set; }
}

public enum ProductType { SimpleProduct = 5, GroupedProduct = 10 }

public enum ManageInventoryMethod { DontManageStock = 0, ManageStock = 1, ManageStockByAttributes = 2 }

public enum LowStockActivity { Nothing = 0, DisableBuyButton = 1, Unpublish = 2 }
