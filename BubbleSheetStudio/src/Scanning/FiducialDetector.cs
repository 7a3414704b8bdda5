/*
 * Finds corner markers in a photo and assigns them to page corners. The photo is shrunk, turned
 * into a dark-pixel mask by luminance, and split into 8-connected blobs. Blobs are kept only if
 * their size, fill and squareness fit the limits below, then sorted largest first. Their centroids
 * are scaled back to full-photo pixels and given corner roles, either four roles with an oversized
 * top-left marker or three roles from triangle geometry.
 */
using System.Drawing;

namespace BubbleSheetStudio.Scanning;

public record DetectedFiducials(
    (double X, double Y) TopLeft,
    (double X, double Y)? TopRight,
    (double X, double Y)? BottomLeft,
    (double X, double Y)? BottomRight)
{
    /// <summary>
    /// TopLeft is not nullable, so it is present whenever a result exists.
    /// </summary>
    public bool HasAllFour => TopRight.HasValue && BottomLeft.HasValue && BottomRight.HasValue;
}

/// <summary>
/// Locates the corner fiducial markers in a photo by scanning for compact dark
/// blobs of roughly the expected marker size and shape.
/// </summary>
public static class FiducialDetector
{
    /// <summary>
    /// Example: a 4000×3000 photo gets scale 0.2 and is analysed at 800×600.
    /// </summary>
    private const int MaxDetectionDimension = 800;
    /// <summary>
    /// A pixel counts as dark when its luminance is below this value on the 0–255 scale.
    /// </summary>
    private const byte DarkThreshold = 80;

    // Generous bounds. No edge filtering, so a marker that sits flush against or bleeds
    // past the photo edge is still detected.
    private const double MinAreaFractionOfImage = 0.00015;
    /// <summary>
    /// At 800×600 (480000 pixels), a kept blob must have between 72 and 14400 pixels.
    /// </summary>
    private const double MaxAreaFractionOfImage = 0.03;
    /// <summary>
    /// Fill ratio is blob pixels divided by bounding-box area, so thin or hollow shapes fall below
    /// it.
    /// </summary>
    private const double MinFillRatio = 0.55;
    /// <summary>
    /// Example: a largest blob of 400 pixels against a next blob of 200 gives a ratio of 2.0, which
    /// qualifies.
    /// </summary>
    private const double LargeMarkerAreaRatioThreshold = 1.6;

    /// <summary>
    /// Diagonal neighbours are included, so pixels touching only at a corner join the same blob.
    /// </summary>
    private static readonly (int dx, int dy)[] Neighbors =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1),
        (1, 1), (1, -1), (-1, 1), (-1, -1)
    };

    public static DetectedFiducials Detect(Bitmap photo)
    {
        // The scale is capped at 1.0, so photos already within the limit are not enlarged.
        double scale = Math.Min(1.0, (double)MaxDetectionDimension / Math.Max(photo.Width, photo.Height));
        int smallWidth = Math.Max(1, (int)(photo.Width * scale));
        int smallHeight = Math.Max(1, (int)(photo.Height * scale));

        // The downscaled copy is disposed when Detect returns or throws.
        using var resized = new Bitmap(photo, smallWidth, smallHeight);
        bool[,] mask = BuildDarkMask(resized);
        List<Blob> blobs = FindConnectedComponents(mask, smallWidth, smallHeight);

        var candidates = blobs
            .Select(b => new
            {
                Blob = b,
                AreaFraction = (double)b.PixelCount / (smallWidth * smallHeight),
                FillRatio = (double)b.PixelCount / Math.Max(1, b.Width * b.Height),
                Aspect = (double)b.Width / Math.Max(1, b.Height)
            })
            .Where(c => c.AreaFraction >= MinAreaFractionOfImage && c.AreaFraction <= MaxAreaFractionOfImage)
            .Where(c => c.FillRatio >= MinFillRatio)
            .Where(c => c.Aspect >= 0.6 && c.Aspect <= 1.7)
            .OrderByDescending(c => c.Blob.PixelCount)
            .ToList();

        // Three is the minimum that the three-corner role assignment needs.
        if (candidates.Count < 3)
        {
            throw new InvalidOperationException(
                $"Could not find the form's corner markers in this photo (found {candidates.Count} plausible " +
                "candidate(s), need at least 3) - retake the photo with the whole page visible, in better light, " +
                "and without shadows or fingers across the corners.");
        }

        // Convert each kept blob's centroid back to full-photo pixel space.
        var kept = candidates
            .Select(c => (Centroid: (c.Blob.CentroidX / scale, c.Blob.CentroidY / scale), c.Blob.PixelCount))
            .ToList();

        // When the largest candidate clearly outweighs the next one, it is taken as the
        // top-left marker and the next three fill the remaining corners.
        if (kept.Count >= 4 && kept[0].PixelCount >= kept[1].PixelCount * LargeMarkerAreaRatioThreshold)
        {
            var oversized = kept[0].Centroid;
            var rest = kept.Skip(1).Take(3).Select(p => p.Centroid).ToList();
            var (topRight, bottomLeft, bottomRight) = AssignThreeRemainingRoles(oversized, rest[0], rest[1], rest[2]);
            return new DetectedFiducials(oversized, topRight, bottomLeft, bottomRight);
        }

        // This path is also taken when four or more candidates exist but none is oversized; every
        // candidate past the third is then ignored.
        var three = kept.Select(p => p.Centroid).Take(3).ToList();
        var (tl, tr, bl) = AssignRolesForThree(three[0], three[1], three[2]);
        // default for the nullable tuple is null, so HasAllFour is false on this path.
        return new DetectedFiducials(tl, tr, bl, default);
    }

    private static (
        (double x, double y) TopRight,
        (double x, double y) BottomLeft,
        (double x, double y) BottomRight)
        AssignThreeRemainingRoles((double x, double y) topLeft,
            (double x, double y) a, (double x, double y) b, (double x, double y) c)
    {
        var points = new Dictionary<string, (double x, double y)> { ["A"] = a, ["B"] = b, ["C"] = c };
        var distances = points.ToDictionary(kv => kv.Key, kv => Distance(topLeft, kv.Value));

        // The point farthest from top-left lies across the diagonal, so it becomes bottom-right.
        string bottomRightKey = distances.OrderByDescending(kv => kv.Value).First().Key;
        var remaining = points.Where(kv => kv.Key != bottomRightKey).ToList();
        string topRightKey = remaining.OrderBy(kv => distances[kv.Key]).First().Key;
        string bottomLeftKey = remaining.First(kv => kv.Key != topRightKey).Key;

        return (points[topRightKey], points[bottomLeftKey], points[bottomRightKey]);
    }

    // With three markers, TL is the point opposite the longest side; of the other two,
    // the one nearer to TL is taken as TR and the farther one as BL.
    private static ((double X, double Y) TopLeft, (double X, double Y) TopRight, (double X, double Y) BottomLeft)
        AssignRolesForThree((double x, double y) p0, (double x, double y) p1, (double x, double y) p2)
    {
        double d01 = Distance(p0, p1), d02 = Distance(p0, p2), d12 = Distance(p1, p2);

        // The top-left point is the one outside the longest pair. Example: p0=(0,0), p1=(100,0)
        // and p2=(0,140) give d01=100, d02=140 and d12≈172. d12 is longest, so p0 becomes
        // top-left, with p1 as top-right and p2 as bottom-left.
        var (tl, legA, legB) = d01 >= d02 && d01 >= d12 ? (p2, p0, p1)
            : d02 >= d01 && d02 >= d12 ? (p1, p0, p2)
            : (p0, p1, p2);

        double dLegA = Distance(tl, legA), dLegB = Distance(tl, legB);
        // On equal leg lengths, legB becomes top-right.
        var (topRight, bottomLeft) = dLegA < dLegB ? (legA, legB) : (legB, legA);
        return (tl, topRight, bottomLeft);
    }

    private static double Distance((double x, double y) a, (double x, double y) b) =>
        Math.Sqrt(Math.Pow(a.x - b.x, 2) + Math.Pow(a.y - b.y, 2));

    private static bool[,] BuildDarkMask(Bitmap bmp)
    {
        // The mask is indexed [x, y], matching the image coordinates used in
        // FindConnectedComponents.
        var mask = new bool[bmp.Width, bmp.Height];
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                Color c = bmp.GetPixel(x, y);
                // The standard Rec. 601 luma weights sum to 1, so the result stays within 0–255
                // before the truncating cast.
                byte gray = (byte)(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                mask[x, y] = gray < DarkThreshold;
            }
        return mask;
    }

    private record Blob(int PixelCount, int MinX, int MinY, int MaxX, int MaxY, double CentroidX, double CentroidY)
    {
        /// <summary>
        /// Bounds are inclusive; for example, MinX=10 and MaxX=19 give a width of 10.
        /// </summary>
        public int Width => MaxX - MinX + 1;
        public int Height => MaxY - MinY + 1;
    }

    /// <summary>
    /// Uses an iterative depth-first flood fill with an explicit stack, so large blobs cannot
    /// exhaust the call stack.
    /// </summary>
    private static List<Blob> FindConnectedComponents(bool[,] mask, int width, int height)
    {
        var visited = new bool[width, height];
        var blobs = new List<Blob>();

        var stack = new Stack<(int X, int Y)>();

        for (int y0 = 0; y0 < height; y0++)
            for (int x0 = 0; x0 < width; x0++)
            {
                if (!mask[x0, y0] || visited[x0, y0])
                    continue;

                int count = 0;
                // The coordinate sums are long so they cannot overflow on large blobs.
                long sumX = 0, sumY = 0;
                int minX = x0, minY = y0, maxX = x0, maxY = y0;

                stack.Push((x0, y0));
                // Pixels are marked visited when pushed rather than when popped, so each pixel
                // enters the stack at most once.
                visited[x0, y0] = true;

                while (stack.Count > 0)
                {
                    (int cx, int cy) = stack.Pop();
                    count++;
                    sumX += cx;
                    sumY += cy;
                    if (cx < minX) minX = cx;
                    if (cx > maxX) maxX = cx;
                    if (cy < minY) minY = cy;
                    if (cy > maxY) maxY = cy;

                    foreach ((int dx, int dy) in Neighbors)
                    {
                        int nx = cx + dx, ny = cy + dy;
                        if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;
                        if (visited[nx, ny] || !mask[nx, ny]) continue;
                        visited[nx, ny] = true;
                        stack.Push((nx, ny));
                    }
                }

                // The centroid is the mean pixel coordinate; count is at least 1 here, so the
                // division is defined.
                blobs.Add(new Blob(count, minX, minY, maxX, maxY, (double)sumX / count, (double)sumY / count));
            }

        return blobs;
    }
}
