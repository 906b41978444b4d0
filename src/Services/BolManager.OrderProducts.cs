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
    private async Task<(Product? Product, ProductAttributeCombination? ProductAttributeCombination)> FindOrderProductAsync(
		OrderOrderItem orderItem,
		BolAccount account)
	{
		// 1) Offer by EAN
		string referencedOfferPromise1 = BolOfferBuilder.NormalizeEan(orderItem.Product?.Ean) ?? orderItem.Product?.Ean?.Trim() ?? string.Empty;
		string referencedOfferPromise2 = orderItem.Offer?.Reference?.Trim() ?? string.Empty;
		BolOffer boundOffer = await this._offerService.GetOfferByEanAsync(account.Id, referencedOfferPromise1);
		if (boundOffer != null)
		{
			Product boundProduct = await this._productService.GetProductByIdAsync(boundOffer.ProductId);
			if (BolManager.IsValidOrderProduct(boundProduct))
			{
				ProductAttributeCombination? combination = boundOffer.CombinationId > 0
					? await this._productAttributeService.GetProductAttributeCombinationByIdAsync(boundOffer.CombinationId)
					: null;
				return (boundProduct, combination);
			}
		}

		if (!string.IsNullOrEmpty(referencedOfferPromise1))
		{
			string[] tmp = BolOfferBuilder.GetGtinCandidates(referencedOfferPromise1).ToArray();

			// 2) Product by GTIN
			Product? product = (await this._productRepository.Table.Where(p => !p.Deleted && tmp.Contains(p.Gtin)).OrderBy(p => p.Id).ToListAsync()).FirstOrDefault(new Func<Product, bool>(BolManager.IsValidOrderProduct));
			if (product != null)
			{
				return (product, null);
			}

			// 3) Variant (combination) by GTIN – return parent product + combination
			List<ProductAttributeCombination> combinations = await this._productAttributeCombinationRepository.Table.Where(pac => tmp.Contains(pac.Gtin)).OrderBy(pac => pac.Id).ToListAsync();
			foreach (ProductAttributeCombination combination2 in combinations)
			{
				Product combinationProduct = await this._productService.GetProductByIdAsync(combination2.ProductId);
				if (BolManager.IsValidOrderProduct(combinationProduct))
				{
					return (combinationProduct, combination2);
				}
			}
		}

		// --- key resolution via offer reference / ProductKey ---
		string key = referencedOfferPromise2;

		string? prefix = account.ReferencePrefix?.Trim();
		if (!string.IsNullOrEmpty(prefix) && key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
		{
			key = key.Substring(prefix.Length);
		}

		if (!string.IsNullOrEmpty(key))
		{
			Product? product = null;
			ProductAttributeCombination? combination = null;

			switch (account.ProductKey)
			{
			case ProductKey.Id:
				if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int productId))
				{
					product = await this._productService.GetProductByIdAsync(productId);
				}
				break;
			case ProductKey.Gtin:
				product = await this._productRepository.Table.Where(p => !p.Deleted && p.Gtin == key).OrderBy(p => p.Id).FirstOrDefaultAsync();
				if (!BolManager.IsValidOrderProduct(product))
				{
					combination = await this._productAttributeCombinationRepository.Table.Where(pac => pac.Gtin == key).OrderBy(pac => pac.Id).FirstOrDefaultAsync();
				}
				break;
			case ProductKey.ManufacturerPartNumber:
				product = await this._productRepository.Table.Where(p => !p.Deleted && p.ManufacturerPartNumber == key).OrderBy(p => p.Id).FirstOrDefaultAsync();
				if (!BolManager.IsValidOrderProduct(product))
				{
					combination = await this._productAttributeCombinationRepository.Table.Where(pac => pac.ManufacturerPartNumber == key).OrderBy(pac => pac.Id).FirstOrDefaultAsync();
				}
				break;
			default:
				product = await this._productService.GetProductBySkuAsync(key);
				if (!BolManager.IsValidOrderProduct(product))
				{
					combination = await this._productAttributeService.GetProductAttributeCombinationBySkuAsync(key);
				}
				break;
			}

			if (BolManager.IsValidOrderProduct(product))
			{
				return (product, null);
			}

			if (combination != null)
			{
				product = await this._productService.GetProductByIdAsync(combination.ProductId);
				if (BolManager.IsValidOrderProduct(product))
				{
					return (product, combination);
				}
			}
		}

		// --- unknown product handling ---
		Product? productNullable = await this._productService.GetProductBySkuAsync(BolDefaults.UnknownProductSkuPrefix + referencedOfferPromise1);
		if (BolManager.IsValidOrderProduct(productNullable))
		{
		    return (productNullable, null);
		}

		switch (account.UnknownProductBehaviour)
		{
		case UnknownProductBehaviour.UseOneVirtualProduct:
			{
				Product virtualProduct = await this._productService.GetProductBySkuAsync(BolDefaults.VirtualProductSku);
				if (BolManager.IsValidOrderProduct(virtualProduct))
				{
					return (virtualProduct, null);
				}

				virtualProduct = BolManager.CreateUnpublishedProduct(BolDefaults.VirtualProductSku, BolDefaults.VirtualProductName, 0m);
				await this._productService.InsertProductAsync(virtualProduct);
				return (virtualProduct, null);
			}
		case UnknownProductBehaviour.SkipOrder:
			return (null, null);
		default:
			{
				string virtualProductName = string.IsNullOrWhiteSpace(orderItem.Product?.Title)
					? ("Unknown product " + referencedOfferPromise1).Trim()
					: orderItem.Product.Title.Trim();

				Product unknownProduct = BolManager.CreateUnpublishedProduct(BolDefaults.UnknownProductSkuPrefix + referencedOfferPromise1, virtualProductName, orderItem.UnitPrice);
				unknownProduct.Gtin = CommonHelper.EnsureMaximumLength(referencedOfferPromise1, 400);
				await this._productService.InsertProductAsync(unknownProduct);
				await this._logService.LogAsync(account, BolLogType.UnknownProduct, BolLogLevel.Warning, $"Unknown product: {referencedOfferPromise1} ({referencedOfferPromise2}, {virtualProductName})", null, 0, unknownProduct.Id, referencedOfferPromise1);
				return (unknownProduct, null);
			}
		}
	}
}
