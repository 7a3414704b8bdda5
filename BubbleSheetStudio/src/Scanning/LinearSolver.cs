namespace BubbleSheetStudio.Scanning;

/// <summary>
/// Plain Gaussian elimination with partial pivoting, so linear systems such as the
/// homography's 8x8 system are solved without a linear-algebra library dependency.
/// </summary>
public static class LinearSolver
{
    /// <summary>
    /// Solves matrix·x = rhs on copies (the caller's arrays are not modified) and returns x.
    /// </summary>
    public static double[] Solve(double[,] matrix, double[] rhs)
    {
        int n = rhs.Length;
        var a = (double[,])matrix.Clone();
        var b = (double[])rhs.Clone();

        for (int k = 0; k < n; k++)
        {
            // Partial pivoting uses the row with the largest value in the column, which limits
            // rounding error and avoids dividing by a zero diagonal when another row can be
            // swapped in.
            int pivot = k;
            double best = System.Math.Abs(a[k, k]);
            for (int i = k + 1; i < n; i++)
                if (System.Math.Abs(a[i, k]) > best) { best = System.Math.Abs(a[i, k]); pivot = i; }

            if (pivot != k)
            {
                // The whole row is swapped along with its right-hand side so the equations stay
                // paired.
                for (int j = 0; j < n; j++) (a[k, j], a[pivot, j]) = (a[pivot, j], a[k, j]);
                (b[k], b[pivot]) = (b[pivot], b[k]);
            }

            for (int i = k + 1; i < n; i++)
            {
                double factor = a[i, k] / a[k, k];
                // The loop starts at column k because the columns to its left are already zero
                // below the diagonal.
                for (int j = k; j < n; j++) a[i, j] -= factor * a[k, j];
                b[i] -= factor * b[k];
            }
        }

        var x = new double[n];
        // Back substitution runs from the bottom up, so each unknown uses only values already
        // solved below it.
        for (int i = n - 1; i >= 0; i--)
        {
            double sum = b[i];
            for (int j = i + 1; j < n; j++) sum -= a[i, j] * x[j];
            // There is no singularity check. A zero pivot gives infinity or NaN here instead of an
            // exception.
            x[i] = sum / a[i, i];
        }
        return x;
    }
}
