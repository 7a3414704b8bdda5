/*
 * Maps points with a fixed affine transform, x' = a·x + b·y + tx and y' = c·x + d·y + ty, whose
 * six coefficients are found from three source-to-destination point pairs. The x and y outputs are
 * solved as two separate three-unknown systems that share one coefficient matrix.
 */
namespace BubbleSheetStudio.Scanning;

public class AffineTransform : ICoordinateTransform
{
    private readonly double _a, _b, _c, _d, _tx, _ty;

    private AffineTransform(double a, double b, double c, double d, double tx, double ty)
    {
        _a = a; _b = b; _c = c; _d = d; _tx = tx; _ty = ty;
    }

    /// <summary>Build a transform from three source→destination point pairs.</summary>
    public static AffineTransform FromThreePointPairs(
        (double sx, double sy) source1, (double dx, double dy) dest1,
        (double sx, double sy) source2, (double dx, double dy) dest2,
        (double sx, double sy) source3, (double dx, double dy) dest3)
    {
        // Each row is [sx, sy, 1], so the third unknown of each solve is the constant offset (tx
        // or ty) added to that output.
        double[,] A =
        {
            { source1.sx, source1.sy, 1 },
            { source2.sx, source2.sy, 1 },
            { source3.sx, source3.sy, 1 }
        };
        var abc = LinearSolver.Solve(A, new[] { dest1.dx, dest2.dx, dest3.dx });
        var def = LinearSolver.Solve(A, new[] { dest1.dy, dest2.dy, dest3.dy });
        // The first solve supplies a, b and tx, and the second supplies c, d and ty.
        return new AffineTransform(abc[0], abc[1], def[0], def[1], abc[2], def[2]);
    }

    /// <summary>
    /// Example: with a=1, b=0, tx=5, c=0, d=1, ty=0, the point (2, 3) maps to (7, 3).
    /// </summary>
    public (double X, double Y) Transform(double x, double y) =>
        (_a * x + _b * y + _tx, _c * x + _d * y + _ty);
}
