namespace BubbleSheetStudio.Scanning;

/// <summary>
/// A general 4-point projective (direct linear) transform — unlike AffineTransform, this
/// maps all four corners exactly rather than only three — used instead of AffineTransform
/// when all four fiducial corner markers are actually found.
///
/// Most photos of a printed sheet are perspective-distorted (the camera isn't square-on to
/// the page); an affine transform from three corners only gets those three points exactly
/// right — the fourth lands off by some amount proportional to how un-square the photo is.
/// This fits the full set of 8 real DOF of a projective map to all four corners exactly.
/// </summary>
public class Homography : ICoordinateTransform
{
    /// <summary>
    /// These are the eight unknowns of a 3x3 projective matrix whose bottom-right entry is fixed at
    /// 1.
    /// </summary>
    private readonly double _a, _b, _c, _d, _e, _f, _g, _h;

    private Homography(double a, double b, double c, double d, double e, double f, double g, double h)
    {
        _a = a; _b = b; _c = c;
        _d = d; _e = e; _f = f;
        _g = g; _h = h;
    }

    /// <summary>
    /// Builds a mapping from four design-space source points to their (potentially
    /// distorted) photo-space destinations by solving the standard 8x8 DLT system.
    /// </summary>
    public static Homography FromFourPointPairs(
        (double X, double Y) source1, (double X, double Y) dest1,
        (double X, double Y) source2, (double X, double Y) dest2,
        (double X, double Y) source3, (double X, double Y) dest3,
        (double X, double Y) source4, (double X, double Y) dest4)
    {
        var sources = new[] { source1, source2, source3, source4 };
        var dests = new[] { dest1, dest2, dest3, dest4 };

        var matrix = new double[8, 8];
        var rhs = new double[8];

        for (int i = 0; i < 4; i++)
        {
            var (sx, sy) = sources[i];
            var (dx, dy) = dests[i];

            // Each point pair gives two linear rows. They come from dx·(g·sx + h·sy + 1) = a·sx +
            // b·sy + c, and the same for dy with d, e and f, after multiplying out the
            // denominator.
            matrix[2 * i, 0] = sx;
            matrix[2 * i, 1] = sy;
            matrix[2 * i, 2] = 1;
            matrix[2 * i, 3] = 0;
            matrix[2 * i, 4] = 0;
            matrix[2 * i, 5] = 0;
            matrix[2 * i, 6] = -sx * dx;
            matrix[2 * i, 7] = -sy * dx;
            rhs[2 * i] = dx;

            matrix[2 * i + 1, 0] = 0;
            matrix[2 * i + 1, 1] = 0;
            matrix[2 * i + 1, 2] = 0;
            matrix[2 * i + 1, 3] = sx;
            matrix[2 * i + 1, 4] = sy;
            matrix[2 * i + 1, 5] = 1;
            matrix[2 * i + 1, 6] = -sx * dy;
            matrix[2 * i + 1, 7] = -sy * dy;
            rhs[2 * i + 1] = dy;
        }

        // If three of the source or destination points are collinear, the system is singular.
        var solution = LinearSolver.Solve(matrix, rhs);
        return new Homography(
            solution[0], solution[1], solution[2],
            solution[3], solution[4], solution[5],
            solution[6], solution[7]);
    }

    public (double X, double Y) Transform(double x, double y)
    {
        // The denominator drops toward zero for points near the projective horizon. Page-area
        // points taken from a sane photo stay well away from it.
        double denom = _g * x + _h * y + 1;
        return ((_a * x + _b * y + _c) / denom, (_d * x + _e * y + _f) / denom);
    }
}
