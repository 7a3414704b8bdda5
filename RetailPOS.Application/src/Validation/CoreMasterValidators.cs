/*
 * Declares FluentValidation rules for the category, brand and unit upsert DTOs; all three require
 * a code of at most 20 characters and a name of at most 100.
 */
using FluentValidation;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Validation;

public class UpsertCategoryDtoValidator : AbstractValidator<UpsertCategoryDto>
{
    public UpsertCategoryDtoValidator()
    {
        RuleFor(x => x.Code).NotEmpty().MaximumLength(20);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
    }
}

public class UpsertBrandDtoValidator : AbstractValidator<UpsertBrandDto>
{
    public UpsertBrandDtoValidator()
    {
        RuleFor(x => x.Code).NotEmpty().MaximumLength(20);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
    }
}

/// <summary>
/// Units also need an abbreviation, a strictly positive conversion rate and 0 to 4 decimal places.
/// </summary>
public class UpsertUnitDtoValidator : AbstractValidator<UpsertUnitDto>
{
    public UpsertUnitDtoValidator()
    {
        RuleFor(x => x.Code).NotEmpty().MaximumLength(20);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.Abbreviation).NotEmpty().MaximumLength(10);
        RuleFor(x => x.ConversionRate).GreaterThan(0);
        RuleFor(x => x.DecimalPlaces).InclusiveBetween(0, 4);
    }
}
