using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services
{
    /// <summary>
    /// Pure geometry math for generating a depth -> volume dip chart from a
    /// tank's printed dimensions. Zero dependencies, zero I/O. Volumes here are
    /// plain geometric measurements.
    /// </summary>
    public static class TankDipChartCalculator
    {
        /// <summary>Linear resolution in mm — one row every 10 mm of depth.</summary>
        private const int StepMm = 10;

        /// <summary>
        /// One litre is 1,000,000 mm³ (100 × 100 × 100 mm), so dividing a mm³ volume by this gives
        /// litres.
        /// </summary>
        private const decimal MmPerLiter = 1_000_000m;

        /// <summary>
        /// The deepest dip the calculator will generate a row for. Shape-dependent:
        /// a horizontal cylinder's deepest reading is its full <c>diameterMm</c>
        /// (dip measured from the tank floor straight to the top); a vertical
        /// cylinder's is its full <c>heightMm</c>. Returns null when the shape's
        /// governing dimension is still unknown (e.g. a <see cref="TankShapeType.HorizontalCylinder"/>
        /// with no diameter yet) — in that case there is nothing meaningful the
        /// service can generate or preserve from calibration alone.
        /// </summary>
        public static decimal? MaxDipMm(TankShapeType shape, decimal? diameterMm, decimal? heightMm, decimal clearanceMm = 0m)
        {
            var deepestPossibleFill = shape switch
            {
                TankShapeType.HorizontalCylinder => diameterMm,
                TankShapeType.VerticalCylinder => heightMm,
                TankShapeType.Rectangular => heightMm,
                _ => null
            };

            if (deepestPossibleFill == null)
            {
                return null;
            }

            // Clearance is subtracted from the governing dimension and floored at zero, e.g. a
            // 2000 mm diameter with 50 mm clearance gives a 1950 mm maximum dip.
            return Math.Max(0m, deepestPossibleFill.Value - clearanceMm);
        }

        /// <summary>
        /// Checks that the supplied dimensions are complete and makes sense for
        /// the shape. Throws <see cref="InvalidOperationException"/> with a
        /// user-facing message when the input can't produce a meaningful chart.
        /// </summary>
        public static void ValidateCalibration(TankShapeType shape, TankEndCapType? endCap, decimal? diameterMm, decimal? lengthMm, decimal? widthMm, decimal? heightMm)
        {
            // Shapes with no case here pass validation; Generate then gets null from MaxDipMm and
            // its null-forgiving Value throws.
            switch (shape)
            {
                case TankShapeType.HorizontalCylinder:
                    if (diameterMm is null or <= 0 || lengthMm is null or <= 0)
                    {
                        throw new InvalidOperationException("A horizontal cylinder needs a Diameter and a straight Length, both greater than zero.");
                    }
                    // Only the horizontal cylinder needs an end cap, because only its volume
                    // formula reads one.
                    if (endCap is null)
                    {
                        throw new InvalidOperationException("Select an end cap type (Flat, Hemispherical, or Elliptical) for a horizontal cylinder.");
                    }
                    break;
                case TankShapeType.VerticalCylinder:
                    if (diameterMm is null or <= 0 || heightMm is null or <= 0)
                    {
                        throw new InvalidOperationException("A vertical cylinder needs a Diameter and a fillable Height, both greater than zero.");
                    }
                    break;
                case TankShapeType.Rectangular:
                    if (lengthMm is null or <= 0 || widthMm is null or <= 0 || heightMm is null or <= 0)
                    {
                        throw new InvalidOperationException("A rectangular tank needs Length, Width, and Height, all greater than zero.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Generates one <see cref="TankDipChartEntryDto"/> per <see cref="StepMm"/>
        /// of depth from 0 to <see cref="MaxDipMm"/>, always including the final
        /// full-fill depth as its own row even if it isn't an exact multiple of the step.
        /// </summary>
        public static List<TankDipChartEntryDto> Generate(TankShapeType shape, TankEndCapType? endCap, decimal? diameterMm, decimal? lengthMm, decimal? widthMm, decimal? heightMm, decimal clearanceMm = 0m)
        {
            ValidateCalibration(shape, endCap, diameterMm, lengthMm, widthMm, heightMm);

            // The non-null assertion holds for the three validated shapes, since validation
            // guarantees their governing dimension is present.
            var maxDipMm = MaxDipMm(shape, diameterMm, heightMm, clearanceMm)!.Value;
            var rows = new List<TankDipChartEntryDto>();

            // Uses a strict less-than so a max dip that lands on a step boundary isn't emitted
            // twice; the final row below always adds the exact maximum, e.g. a max of 1955 gives
            // rows 0…1950 and then 1955.
            for (decimal dip = 0; dip < maxDipMm; dip += StepMm)
            {
                // Rows are labelled by the dip reading, but the volume is taken at dip plus
                // clearance, so a dip of 0 maps to liquid already standing at clearance height.
                rows.Add(new TankDipChartEntryDto(dip, VolumeAtDip(shape, endCap, diameterMm, lengthMm, widthMm, heightMm, dip + clearanceMm)));
            }

            rows.Add(new TankDipChartEntryDto(maxDipMm, VolumeAtDip(shape, endCap, diameterMm, lengthMm, widthMm, heightMm, maxDipMm + clearanceMm)));

            return rows;
        }

        private static decimal VolumeAtDip(TankShapeType shape, TankEndCapType? endCap, decimal? diameterMm, decimal? lengthMm, decimal? widthMm, decimal? heightMm, decimal dipMm)
        {
            var volumeMm3 = shape switch
            {
                TankShapeType.HorizontalCylinder => HorizontalCylinderVolumeMm3(diameterMm!.Value, lengthMm!.Value, endCap!.Value, dipMm),
                TankShapeType.VerticalCylinder => VerticalCylinderVolumeMm3(diameterMm!.Value, dipMm),
                TankShapeType.Rectangular => RectangularVolumeMm3(lengthMm!.Value, widthMm!.Value, dipMm),
                _ => 0m
            };

            // Volume is rounded to two decimal places of a litre.
            return Math.Round(volumeMm3 / MmPerLiter, 2);
        }

        private static decimal HorizontalCylinderVolumeMm3(decimal diameterMm, decimal lengthMm, TankEndCapType endCap, decimal dipMm)
        {
            var r = (double)(diameterMm / 2m);
            // Depth is clamped to [0, diameter] so the arccos argument (r − h)/r stays within [−1,
            // 1].
            var h = Math.Clamp((double)dipMm, 0, 2 * r);
            var l = (double)lengthMm;

            // Circular-segment area r²·acos((r−h)/r) − (r−h)·√(2rh−h²), multiplied by length; the
            // empty and full cases are handled separately, and Max(0, …) stops small negative
            // rounding from reaching Sqrt.
            var cylinderSegment = h <= 0
                ? 0
                : h >= 2 * r
                    ? Math.PI * r * r * l
                    : (r * r * Math.Acos((r - h) / r) - (r - h) * Math.Sqrt(Math.Max(0, 2 * r * h - h * h))) * l;

            var endCapFactor = endCap switch
            {
                TankEndCapType.Flat => 0d,
                TankEndCapType.Hemispherical => 1d,
                TankEndCapType.Elliptical => 0.5d,
                _ => 0d
            };

            // π·h²·(3r−h)/3 is a spherical cap of depth h; at full depth it gives 4/3·π·r³, i.e.
            // two hemispherical ends together. Elliptical ends are taken as half of that.
            var endCaps = endCapFactor * Math.PI * h * h * (3 * r - h) / 3;

            // The geometry is calculated in double because of Acos and Sqrt, then converted back
            // to decimal.
            return (decimal)(cylinderSegment + endCaps);
        }

        private static decimal VerticalCylinderVolumeMm3(decimal diameterMm, decimal dipMm)
        {
            var r = (double)(diameterMm / 2m);
            var h = Math.Max(0, (double)dipMm);
            return (decimal)(Math.PI * r * r * h);
        }

        private static decimal RectangularVolumeMm3(decimal lengthMm, decimal widthMm, decimal dipMm)
        {
            var h = Math.Max(0, dipMm);
            return lengthMm * widthMm * h;
        }
    }
}
