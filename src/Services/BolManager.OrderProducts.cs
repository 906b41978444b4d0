/*
 * Resolves the store product, and optionally the attribute combination, that a BOL order line is
 * booked on. FindOrderProductAsync tries a bound offer by EAN, then a product GTIN match, then a
 * combination GTIN match. After that it tries the offer reference mapped through the account's
 * ProductKey, and finally the unknown-product fallback configured on the account. Existing
 * products are accepted only when IsValidOrderProduct holds, so deleted or non-simple products are
 * passed over rather than returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    /// <summary>
    /// Returns (null, null) only when no step matches and the account is set to SkipOrder. Every
    /// other fallback yields a product, creating one when needed.
    /// </summary>
    private async Task<(Product? Product, ProductAttributeCombination? ProductAttributeCombination)> FindOrderProductAsync(
		OrderOrderItem orderItem,
		BolAccount account)
	{
		// 1) Offer by EAN
		string ean = BolOfferBuilder.NormalizeEan(orderItem.Product?.Ean) ?? orderItem.Product?.Ean?.Trim() ?? string.Empty;
		string offerReference = orderItem.Offer?.Reference?.Trim() ?? string.Empty;
		// The EAN used is the normalized one when NormalizeEan returns a value, otherwise the
		// trimmed raw EAN, otherwise empty. An empty EAN still goes through the offer lookup.
		BolOffer boundOffer = await _offerService.GetOfferByEanAsync(account.Id, ean);
		if (boundOffer != null)
		{
			Product boundProduct = await _productService.GetProductByIdAsync(boundOffer.ProductId);
			if (IsValidOrderProduct(boundProduct))
			{
				// The bound offer's combination is loaded only when its CombinationId is above 0.
				ProductAttributeCombination? combination = boundOffer.CombinationId > 0
					? await _productAttributeService.GetProductAttributeCombinationByIdAsync(boundOffer.CombinationId)
					: null;
				return (boundProduct, combination);
			}
		}

		if (!string.IsNullOrEmpty(ean))
		{
			// Products and combinations are matched on any of the candidates from
			// GetGtinCandidates. Products are loaded in Id order and the first valid one wins, so
			// a deleted or non-simple product with a lower Id does not block a valid match.
			string[] gtinCandidates = BolOfferBuilder.GetGtinCandidates(ean).ToArray();

			// 2) Product by GTIN
			Product? product = (await _productRepository.Table.Where(p => !p.Deleted && gtinCandidates.Contains(p.Gtin)).OrderBy(p => p.Id).ToListAsync()).FirstOrDefault(IsValidOrderProduct);
			if (product != null)
			{
				return (product, null);
			}

			// 3) Variant (combination) by GTIN – return parent product + combination
			List<ProductAttributeCombination> combinations = await _productAttributeCombinationRepository.Table.Where(pac => gtinCandidates.Contains(pac.Gtin)).OrderBy(pac => pac.Id).ToListAsync();
			// Combinations are tried in Id order. The first one whose parent product is valid is
			// returned together with that parent.
			foreach (ProductAttributeCombination combination in combinations)
			{
				Product combinationProduct = await _productService.GetProductByIdAsync(combination.ProductId);
				if (IsValidOrderProduct(combinationProduct))
				{
					return (combinationProduct, combination);
				}
			}
		}

		// --- key resolution via offer reference / ProductKey ---
		string key = offerReference;

		// A configured prefix is stripped case-insensitively. For example, prefix "NOP-" turns
		// reference "nop-123" into key "123".
		string? prefix = account.ReferencePrefix?.Trim();
		if (!string.IsNullOrEmpty(prefix) && key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
		{
			key = key.Substring(prefix.Length);
		}

		if (!string.IsNullOrEmpty(key))
		{
			Product? product = null;
			ProductAttributeCombination? combination = null;

			// For Gtin, ManufacturerPartNumber and the default SKU case, a combination lookup runs
			// only when the product match is not valid. Id has no combination fallback, and a
			// non-numeric key finds nothing.
			switch (account.ProductKey)
			{
			case ProductKey.Id:
				if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int productId))
				{
					product = await _productService.GetProductByIdAsync(productId);
				}
				break;
			case ProductKey.Gtin:
				// The key is compared exactly here, without the GTIN candidates used for the EAN
				// above.
				product = await _productRepository.Table.Where(p => !p.Deleted && p.Gtin == key).OrderBy(p => p.Id).FirstOrDefaultAsync();
				if (!IsValidOrderProduct(product))
				{
					combination = await _productAttributeCombinationRepository.Table.Where(pac => pac.Gtin == key).OrderBy(pac => pac.Id).FirstOrDefaultAsync();
				}
				break;
			case ProductKey.ManufacturerPartNumber:
				product = await _productRepository.Table.Where(p => !p.Deleted && p.ManufacturerPartNumber == key).OrderBy(p => p.Id).FirstOrDefaultAsync();
				if (!IsValidOrderProduct(product))
				{
					combination = await _productAttributeCombinationRepository.Table.Where(pac => pac.ManufacturerPartNumber == key).OrderBy(pac => pac.Id).FirstOrDefaultAsync();
				}
				break;
			default:
				product = await _productService.GetProductBySkuAsync(key);
				if (!IsValidOrderProduct(product))
				{
					combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(key);
				}
				break;
			}

			if (IsValidOrderProduct(product))
			{
				return (product, null);
			}

			// A combination found by key is returned only when its parent product is valid.
			if (combination != null)
			{
				product = await _productService.GetProductByIdAsync(combination.ProductId);
				if (IsValidOrderProduct(product))
				{
					return (product, combination);
				}
			}
		}

		// --- unknown product handling ---
		Product? existingUnknownProduct = await _productService.GetProductBySkuAsync(BolDefaults.UnknownProductSkuPrefix + ean);
		// A product created earlier for this EAN, with SKU equal to the unknown-product prefix
		// plus the EAN, is reused. Repeated orders for the same unknown EAN therefore do not
		// create duplicates.
		if (IsValidOrderProduct(existingUnknownProduct))
		{
		    return (existingUnknownProduct, null);
		}

		switch (account.UnknownProductBehaviour)
		{
		case UnknownProductBehaviour.UseOneVirtualProduct:
			{
				Product virtualProduct = await _productService.GetProductBySkuAsync(BolDefaults.VirtualProductSku);
				if (IsValidOrderProduct(virtualProduct))
				{
					return (virtualProduct, null);
				}

				// The shared virtual product is created once with price 0; later calls find it by
				// SKU above.
				virtualProduct = CreateUnpublishedProduct(BolDefaults.VirtualProductSku, BolDefaults.VirtualProductName, 0m);
				await _productService.InsertProductAsync(virtualProduct);
				return (virtualProduct, null);
			}
		case UnknownProductBehaviour.SkipOrder:
			return (null, null);
		default:
			{
				// The name falls back to "Unknown product" plus the EAN when BOL gives no title.
				// The line's unit price becomes the product price, and the EAN, capped at 400
				// characters, becomes its GTIN.
				string unknownProductName = string.IsNullOrWhiteSpace(orderItem.Product?.Title)
					? ("Unknown product " + ean).Trim()
					: orderItem.Product.Title.Trim();

				Product unknownProduct = CreateUnpublishedProduct(BolDefaults.UnknownProductSkuPrefix + ean, unknownProductName, orderItem.UnitPrice);
				unknownProduct.Gtin = CommonHelper.EnsureMaximumLength(ean, 400);
				await _productService.InsertProductAsync(unknownProduct);
				await _logService.LogAsync(account, BolLogType.UnknownProduct, BolLogLevel.Warning, $"Unknown product: {ean} ({offerReference}, {unknownProductName})", null, 0, unknownProduct.Id, ean);
				return (unknownProduct, null);
			}
		}
	}
}
