// Stand-in for the shop host: catalog services (Nop.Services.Catalog) over the in-memory repositories.
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

#region Products

/// <summary>Products and their stock.</summary>
public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    Task<Product> GetProductBySkuAsync(string sku);
    Task InsertProductAsync(Product product);
    Task UpdateProductAsync(Product product);
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    Task<int> GetTotalStockQuantityAsync(Product product);
}

/// <summary>Products and their stock.</summary>
public class ProductService : IProductService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductAttributeParser _productAttributeParser;

    public ProductService(IRepository<Product> productRepository, IProductAttributeService productAttributeService, IProductAttributeParser productAttributeParser)
    {
        _productRepository = productRepository;
        _productAttributeService = productAttributeService;
        _productAttributeParser = productAttributeParser;
    }

    public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

    /// <summary>The stored products of the ids, in the order of the ids.</summary>
    public virtual async Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
    {
        var ids = productIds.ToHashSet();
        var products = (await _productRepository.Table.Where(product => ids.Contains(product.Id)).ToListAsync()).ToDictionary(product => product.Id);
        return productIds.Distinct().Where(products.ContainsKey).Select(id => products[id]).ToList();
    }

    public virtual Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return Task.FromResult<Product>(null);
        sku = sku.Trim();
        return _productRepository.Table.OrderBy(product => product.Id).FirstOrDefaultAsync(product => !product.Deleted && product.Sku == sku);
    }

    public virtual Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

    public virtual Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

    /// <summary>Changes the stock of the product or of its attribute combination, by its inventory method (the host's stock history note is not kept).</summary>
    public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        switch (product.ManageInventoryMethod)
        {
            // Only the product's own StockQuantity changes here; the host also handles warehouse
            // inventories and applies the product's low-stock activity, such as disabling the buy
            // button or unpublishing.
            case ManageInventoryMethod.ManageStock:
                product.StockQuantity += quantityToChange;
                await UpdateProductAsync(product);
                break;
            case ManageInventoryMethod.ManageStockByAttributes:
                if (await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml) is { } combination)
                {
                    combination.StockQuantity += quantityToChange;
                    await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                }
                break;
        }
    }

    /// <summary>
    /// Warehouse stock is not totalled here: a product that manages stock always answers its own
    /// StockQuantity, where the host sums the warehouse inventories of a product that uses several
    /// warehouses.
    /// </summary>
    public virtual Task<int> GetTotalStockQuantityAsync(Product product)
        => Task.FromResult(product.ManageInventoryMethod == ManageInventoryMethod.ManageStock ? product.StockQuantity : 0);
}

#endregion

#region Attributes

/// <summary>Attributes, attribute values and attribute combinations.</summary>
public interface IProductAttributeService
{
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int combinationId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
}

/// <summary>Attributes, attribute values and attribute combinations.</summary>
public class ProductAttributeService : IProductAttributeService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttributeCombination> _combinationRepository;

    public ProductAttributeService(IRepository<Product> productRepository, IRepository<ProductAttributeCombination> combinationRepository)
    {
        _productRepository = productRepository;
        _combinationRepository = combinationRepository;
    }

    public virtual async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId)
        => await _combinationRepository.Table.Where(combination => combination.ProductId == productId).OrderBy(combination => combination.Id).ToListAsync();

    public virtual Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int combinationId) => _combinationRepository.GetByIdAsync(combinationId);

    /// <summary>The combination with the SKU whose product is not deleted.</summary>
    public virtual Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return Task.FromResult<ProductAttributeCombination>(null);
        sku = sku.Trim();
        return (from combination in _combinationRepository.Table
                join product in _productRepository.Table on combination.ProductId equals product.Id
                where combination.Sku == sku && !product.Deleted
                orderby combination.Id
                select combination).FirstOrDefaultAsync();
    }

    public virtual Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination) => _combinationRepository.InsertAsync(combination);

    public virtual Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) => _combinationRepository.UpdateAsync(combination);
}

/// <summary>Reads and writes the attributes Xml (<c>&lt;Attributes&gt;&lt;ProductAttribute ID=".."&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;valueId&lt;/Value&gt;…</c>).</summary>
public interface IProductAttributeParser
{
    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);
    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
}

/// <summary>Reads and writes the attributes Xml.</summary>
public class ProductAttributeParser : IProductAttributeParser
{
    protected readonly IRepository<ProductAttributeValue> _valueRepository;
    protected readonly IProductAttributeService _productAttributeService;

    public ProductAttributeParser(IRepository<ProductAttributeValue> valueRepository, IProductAttributeService productAttributeService)
    {
        _valueRepository = valueRepository;
        _productAttributeService = productAttributeService;
    }

    protected static List<int> ParseValueIds(string attributesXml)
        => string.IsNullOrWhiteSpace(attributesXml) ? new List<int>()
            : XElement.Parse(attributesXml).Elements("ProductAttribute").Elements("ProductAttributeValue").Elements("Value")
                .Select(value => int.TryParse(value.Value.Trim(), out var id) ? id : 0).Where(id => id > 0).ToList();

    public virtual async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
    {
        var ids = ParseValueIds(attributesXml);
        var values = (await _valueRepository.Table.Where(value => ids.Contains(value.Id)).ToListAsync()).ToDictionary(value => value.Id);
        return ids.Where(values.ContainsKey).Select(id => values[id]).ToList();
    }


    /// <summary>The product's combination with the same set of attribute values.</summary>
    public virtual async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
    {
        // A combination matches on the set of value ids alone; the host compares attribute by
        // attribute, including entered text values, and by default leaves out attributes that
        // cannot form combinations.
        var wanted = ParseValueIds(attributesXml).ToHashSet();
        return (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
            .FirstOrDefault(combination => wanted.SetEquals(ParseValueIds(combination.AttributesXml)));
    }
}

/// <summary>Describes selected attributes as text.</summary>
public interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
}

/// <summary>
/// Describes selected attributes as "Attribute: Value [+adjustment]" lines. The stand-in has no gift cards or downloads,
/// so <c>renderGiftCardAttributes</c> and <c>allowHyperlinks</c> change nothing; adjustments are shown in the primary currency.
/// </summary>
public class ProductAttributeFormatter : IProductAttributeFormatter
{
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IRepository<ProductAttributeMapping> _mappingRepository;
    protected readonly IRepository<ProductAttribute> _attributeRepository;

    public ProductAttributeFormatter(IProductAttributeParser productAttributeParser, IRepository<ProductAttributeMapping> mappingRepository, IRepository<ProductAttribute> attributeRepository)
    {
        _productAttributeParser = productAttributeParser;
        _mappingRepository = mappingRepository;
        _attributeRepository = attributeRepository;
    }

    public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
    {
        if (!renderProductAttributes)
            return string.Empty;

        var lines = new List<string>();
        foreach (var value in await _productAttributeParser.ParseProductAttributeValuesAsync(attributesXml))
        {
            var mapping = await _mappingRepository.GetByIdAsync(value.ProductAttributeMappingId);
            var attribute = mapping == null ? null : await _attributeRepository.GetByIdAsync(mapping.ProductAttributeId);
            var line = $"{attribute?.Name}: {value.Name}";
            // The adjustment prints as a bare invariant number, as in [+2.5] or [-10%], with no
            // tax, currency conversion or currency sign, unlike the host, which formats it through
            // its price formatter.
            if (renderPrices && value.PriceAdjustment != decimal.Zero)
                line += $" [{(value.PriceAdjustment > 0 ? "+" : "")}{value.PriceAdjustment.ToString("0.##", CultureInfo.InvariantCulture)}{(value.PriceAdjustmentUsePercentage ? "%" : "")}]";
            lines.Add(htmlEncode ? WebUtility.HtmlEncode(line) : line);
        }

        return string.Join(separator, lines);
    }
}

#endregion
