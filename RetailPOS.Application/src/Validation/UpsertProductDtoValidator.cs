/*
 * Validates product upsert DTOs with FluentValidation: code and name are required with length
 * caps, and prices and reorder level may be zero but not negative.
 */
using FluentValidation;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Validation;

public class UpsertProductDtoValidator : AbstractValidator<UpsertProductDto>
{
    public UpsertProductDtoValidator()
    {
        RuleFor(x => x.Code).NotEmpty().MaximumLength(50);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        // Each referenced id must be greater than zero, so a default 0 fails.
        RuleFor(x => x.CategoryId).GreaterThan(0);
        RuleFor(x => x.BaseUnitId).GreaterThan(0);
        RuleFor(x => x.SalesUnitId).GreaterThan(0);
        RuleFor(x => x.PurchaseUnitId).GreaterThan(0);
        RuleFor(x => x.CostPrice).GreaterThanOrEqualTo(0);
        RuleFor(x => x.SalePrice).GreaterThanOrEqualTo(0);
        RuleFor(x => x.MinSalePrice).GreaterThanOrEqualTo(0);
        RuleFor(x => x.TaxRateId).GreaterThan(0);
        RuleFor(x => x.ReorderLevel).GreaterThanOrEqualTo(0);
    }
}
