using System.Drawing;
using System.Threading.Tasks;

namespace ScreenRecorder.Capture;

/// <summary>
/// Every routine treats a FrameBuffer as 4 bytes per pixel in B, G, R, A order, with rows Stride
/// bytes apart.
/// </summary>
public static class ImageOps
{
    // BT.709 coefficients in 16.16 fixed point. Limited (video) range, because players
    // decode untagged H.264/H.265 output as video range.
    private const int Yr = 11966, Yg = 40254, Yb = 4064;        //  0.1826,  0.6142,  0.0620
    private const int Ur = -6595, Ug = -22190, Ub = 28784;      // -0.1006, -0.3386,  0.4392
    private const int Vr = 28784, Vg = -26138, Vb = -2646;      //  0.4392, -0.3989, -0.0404

    public static void Fill(FrameBuffer dst, byte blue, byte green, byte red)
    {
        // Every pixel gets alpha 255, so a filled frame is opaque whatever it held before.
        byte[] p = dst.Data;
        int length = dst.ByteLength;
        for (int i = 0; i < length; i += 4)
        {
            p[i] = blue;
            p[i + 1] = green;
            p[i + 2] = red;
            p[i + 3] = 255;
        }
    }

    /// <summary>
    /// Scale src (cropped to srcCrop) to fit dst, centred, on a black background.
    /// Returns the destination rectangle the image was drawn into.
    /// </summary>
    public static Rectangle DrawFitted(FrameBuffer src, Rectangle srcCrop, FrameBuffer dst)
    {
        // The crop is clipped to the source first, so the copy and scale below never read outside
        // it.
        srcCrop = Rectangle.Intersect(srcCrop, new Rectangle(0, 0, src.Width, src.Height));
        if (srcCrop.Width <= 0 || srcCrop.Height <= 0)
            return Rectangle.Empty;

        // A crop that already matches the output is copied row by row with no resampling and no
        // bars.
        if (srcCrop.Width == dst.Width && srcCrop.Height == dst.Height)
        {
            CopyRegion(src, srcCrop, dst, 0, 0);
            return new Rectangle(0, 0, dst.Width, dst.Height);
        }

        // Example: a 1920x1080 crop into 1280x1024 gives scale 0.667, a 1280x720 target and dstY
        // 152.
        double scale = Math.Min((double)dst.Width / srcCrop.Width, (double)dst.Height / srcCrop.Height);
        int targetW = Math.Max(1, (int)Math.Round(srcCrop.Width * scale));
        int targetH = Math.Max(1, (int)Math.Round(srcCrop.Height * scale));
        // The rounded size is held inside dst so the centring offsets are never negative.
        targetW = Math.Min(targetW, dst.Width);
        targetH = Math.Min(targetH, dst.Height);
        int dstX = (dst.Width - targetW) / 2;
        int dstY = (dst.Height - targetH) / 2;

        // Letterbox/pillarbox bars.
        if (targetW != dst.Width || targetH != dst.Height)
            Fill(dst, 0, 0, 0);

        // The bars are filled only when the target leaves part of dst uncovered; otherwise the
        // scaler writes every pixel.
        ScaleBilinear(src, srcCrop, dst, new Rectangle(dstX, dstY, targetW, targetH));
        return new Rectangle(dstX, dstY, targetW, targetH);
    }

    /// <summary>
    /// Each row is copied separately because the two strides can differ. The caller keeps the
    /// rectangle inside both buffers.
    /// </summary>
    private static unsafe void CopyRegion(FrameBuffer src, Rectangle srcRect, FrameBuffer dst, int dstX, int dstY)
    {
        int rowBytes = srcRect.Width * 4;
        fixed (byte* sBase = src.Data)
        fixed (byte* dBase = dst.Data)
        {
            for (int y = 0; y < srcRect.Height; y++)
            {
                Buffer.MemoryCopy(
                    sBase + (srcRect.Y + y) * (long)src.Stride + srcRect.X * 4L,
                    dBase + (dstY + y) * (long)dst.Stride + dstX * 4L,
                    rowBytes,
                    rowBytes);
            }
        }
    }

    /// <summary>Fixed-point bilinear scaler for BGRA surfaces.</summary>
    private static unsafe void ScaleBilinear(FrameBuffer src, Rectangle srcRect, FrameBuffer dst, Rectangle dstRect)
    {
        // The step is source pixels per output pixel in 16.16. Example: 1920 to 1280 gives 98304,
        // which is 1.5.
        long stepX = ((long)srcRect.Width << 16) / dstRect.Width;
        long stepY = ((long)srcRect.Height << 16) / dstRect.Height;
        int srcStride = src.Stride;
        int dstStride = dst.Stride;
        int maxSrcX = srcRect.Width - 1;
        int maxSrcY = srcRect.Height - 1;

        // Fixed locals cannot be used inside a lambda, so the pinned addresses are copied into
        // plain pointers. The pin holds until Parallel.For returns.
        fixed (byte* sBase = src.Data)
        fixed (byte* dBase = dst.Data)
        {
            byte* sPtr = sBase;
            byte* dPtr = dBase;

            Parallel.For(0, dstRect.Height, y =>
            {
                long syFixed = y * stepY;
                int sy = (int)(syFixed >> 16);
                // Bits 8 to 15 of the fraction give an 8-bit weight from 0 to 255. At 1.5, wx is
                // 128, an even split.
                int wy = (int)((syFixed >> 8) & 0xFF);
                // The last source row and column pair with themselves, so sampling never reads
                // past the crop.
                int sy2 = Math.Min(sy + 1, maxSrcY);

                byte* row0 = sPtr + (srcRect.Y + sy) * (long)srcStride + srcRect.X * 4L;
                byte* row1 = sPtr + (srcRect.Y + sy2) * (long)srcStride + srcRect.X * 4L;
                byte* dRow = dPtr + (dstRect.Y + y) * (long)dstStride + dstRect.X * 4L;

                long sxFixed = 0;
                for (int x = 0; x < dstRect.Width; x++, sxFixed += stepX)
                {
                    int sx = (int)(sxFixed >> 16);
                    int wx = (int)((sxFixed >> 8) & 0xFF);
                    int sx2 = Math.Min(sx + 1, maxSrcX) * 4;
                    sx *= 4;

                    for (int c = 0; c < 4; c++)
                    {
                        int top = row0[sx + c] * (256 - wx) + row0[sx2 + c] * wx;
                        int bottom = row1[sx + c] * (256 - wx) + row1[sx2 + c] * wx;
                        // The two 8-bit weights multiply to 2^16, so the shift brings the result
                        // back to 0 to 255. Alpha is interpolated like the colour channels.
                        dRow[x * 4 + c] = (byte)((top * (256 - wy) + bottom * wy) >> 16);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Composites <paramref name="overlay"/> onto <paramref name="dst"/>, scaling and
    /// positioning it to fit <paramref name="area"/> (clipped to the destination).
    /// No-op while the overlay has no content.
    /// </summary>
    public static void DrawOverlay(FrameBuffer overlay, FrameBuffer dst, Rectangle area)
    {
        area = Rectangle.Intersect(area, new Rectangle(0, 0, dst.Width, dst.Height));
        if (area.Width <= 0 || area.Height <= 0 || !overlay.HasContent)
            return;
        var whole = new Rectangle(0, 0, overlay.Width, overlay.Height);
        // The overlay is stretched to the whole area, so its aspect ratio is not kept. A matching
        // size is copied directly.
        if (whole.Width == area.Width && whole.Height == area.Height)
            CopyRegion(overlay, whole, dst, area.X, area.Y);
        else
            ScaleBilinear(overlay, whole, dst, area);
    }

    public static void DrawBorder(FrameBuffer dst, Rectangle area, byte blue, byte green, byte red, int thickness = 2)
    {
        for (int t = 0; t < thickness; t++)
        {
            // Each pass shrinks the rectangle by t on every side, so the border grows inward. It
            // stops once the rectangle is empty.
            var r = Rectangle.Inflate(area, -t, -t);
            if (r.Width <= 0 || r.Height <= 0) return;
            for (int x = r.Left; x < r.Right; x++)
            {
                SetPixel(dst, x, r.Top, blue, green, red);
                SetPixel(dst, x, r.Bottom - 1, blue, green, red);
            }
            for (int y = r.Top; y < r.Bottom; y++)
            {
                SetPixel(dst, r.Left, y, blue, green, red);
                SetPixel(dst, r.Right - 1, y, blue, green, red);
            }
        }
    }

    private static void SetPixel(FrameBuffer dst, int x, int y, byte blue, byte green, byte red)
    {
        // The unsigned cast turns negative coordinates into large values, so one compare per axis
        // clips both ends.
        if ((uint)x >= (uint)dst.Width || (uint)y >= (uint)dst.Height) return;
        int i = y * dst.Stride + x * 4;
        dst.Data[i] = blue;
        dst.Data[i + 1] = green;
        dst.Data[i + 2] = red;
        dst.Data[i + 3] = 255;
    }

    /// <summary>
    /// Blends the given colour over a circular ring (or a full disc when
    /// <paramref name="innerRadius"/> is 0) centred at the given point. Alpha is 0–1.
    /// </summary>
    public static void BlendRing(FrameBuffer dst, int centreX, int centreY, int outerRadius, int innerRadius,
        byte blue, byte green, byte red, double alpha)
    {
        if (alpha <= 0 || outerRadius <= 0) return;
        // Alpha is truncated to 0 to 255. Values below about 0.004 give 0 and draw nothing.
        int a = (int)(Math.Clamp(alpha, 0, 1) * 255);
        if (a == 0) return;

        int outer2 = outerRadius * outerRadius;
        int inner2 = Math.Max(0, innerRadius) * Math.Max(0, innerRadius);
        int top = Math.Max(0, centreY - outerRadius);
        int bottom = Math.Min(dst.Height - 1, centreY + outerRadius);
        int left = Math.Max(0, centreX - outerRadius);
        int right = Math.Min(dst.Width - 1, centreX + outerRadius);

        byte[] p = dst.Data;
        for (int y = top; y <= bottom; y++)
        {
            int dy = y - centreY;
            int row = y * dst.Stride;
            for (int x = left; x <= right; x++)
            {
                int dx = x - centreX;
                int d = dx * dx + dy * dy;
                // Distances are integer squares measured from pixel corners, so the edge is hard
                // with no antialiasing.
                if (d > outer2 || d < inner2) continue;
                int i = row + x * 4;
                // Only B, G and R are blended; the destination alpha byte is left unchanged.
                p[i] = (byte)((p[i] * (255 - a) + blue * a) / 255);
                p[i + 1] = (byte)((p[i + 1] * (255 - a) + green * a) / 255);
                p[i + 2] = (byte)((p[i + 2] * (255 - a) + red * a) / 255);
            }
        }
    }

    /// <summary>
    /// Blends a colour over a circular ring (or a full disc when
    /// <paramref name="innerRadius"/> is 0) centred at a fractional position, with
    /// antialiased edges.
    /// </summary>
    public static void BlendCircle(FrameBuffer dst, double centreX, double centreY,
        double outerRadius, double innerRadius, byte blue, byte green, byte red, double alpha)
    {
        if (alpha <= 0 || outerRadius <= 0.5) return;
        alpha = Math.Clamp(alpha, 0, 1);

        // The bounds extend one pixel past the radius so the antialiasing ramp is not cut off.
        int top = Math.Max(0, (int)Math.Floor(centreY - outerRadius - 1));
        int bottom = Math.Min(dst.Height - 1, (int)Math.Ceiling(centreY + outerRadius + 1));
        int left = Math.Max(0, (int)Math.Floor(centreX - outerRadius - 1));
        int right = Math.Min(dst.Width - 1, (int)Math.Ceiling(centreX + outerRadius + 1));
        if (top > bottom || left > right) return;

        byte[] p = dst.Data;
        for (int y = top; y <= bottom; y++)
        {
            // Distances are taken from pixel centres. A pixel whose centre lies exactly on
            // outerRadius gets half coverage.
            double dy = y + 0.5 - centreY;
            int row = y * dst.Stride;
            for (int x = left; x <= right; x++)
            {
                double dx = x + 0.5 - centreX;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                // Coverage: fully inside the outer edge, fully outside any hole, with a
                // one-pixel ramp across each boundary for an antialiased edge.
                double cov = Math.Clamp(outerRadius + 0.5 - dist, 0, 1);
                if (innerRadius > 0)
                    cov *= Math.Clamp(dist - innerRadius + 0.5, 0, 1);
                if (cov <= 0) continue;

                int a = (int)(alpha * cov * 255 + 0.5);
                if (a <= 0) continue;

                int i = row + x * 4;
                p[i] = (byte)((p[i] * (255 - a) + blue * a) / 255);
                p[i + 1] = (byte)((p[i + 1] * (255 - a) + green * a) / 255);
                p[i + 2] = (byte)((p[i + 2] * (255 - a) + red * a) / 255);
            }
        }
    }

    /// <summary>
    /// Forces the alpha channel to fully opaque.
    /// </summary>
    public static void MakeOpaque(FrameBuffer dst)
    {
        byte[] p = dst.Data;
        int length = dst.ByteLength;
        // Starting at index 3 touches only the alpha byte of each pixel.
        for (int i = 3; i < length; i += 4)
            p[i] = 255;
    }

    /// <summary>
    /// Buffer length in bytes needed to hold NV12 (luma plane + interleaved chroma
    /// plane) for a 4:2:0 image of the given dimensions.
    /// </summary>
    public static int Nv12Length(int width, int height) => width * height * 3 / 2;

    /// <summary>
    /// Converts a BGRA frame to packed NV12 (limited-range BT.709): a luma plane followed
    /// by one interleaved U,V plane subsampled 2x2.
    /// <para>
    /// Rows are handled two at a time so each chroma sample is produced from the
    /// four pixels it covers. The destination
    /// buffer must be at least <c>width * height * 3 / 2</c> bytes.
    /// </para>
    /// <para>
    /// Parallelised across row-pairs with TPL: each pair writes a disjoint range of
    /// rows in both NV12 planes, so pairs run safely on separate threads.
    /// </para>
    /// </summary>
    public static unsafe void BgraToNv12(FrameBuffer source, byte[] destination)
    {
        int width = source.Width;
        int height = source.Height;
        int stride = source.Stride;
        int ySize = width * height;

        fixed (byte* sBase = source.Data)
        fixed (byte* dBase = destination)
        {
            byte* sp = sBase;
            byte* dp = dBase;

            Parallel.For(0, height / 2, pair =>
            {
                int y = pair * 2;
                byte* row0 = sp + y * (long)stride;
                byte* row1 = row0 + stride;
                byte* yRow0 = dp + y * (long)width;
                byte* yRow1 = yRow0 + width;
                // Each chroma row holds width/2 U,V pairs, which is width bytes, so pair N starts
                // width*N bytes into the chroma plane.
                byte* uv = (dp + ySize) + pair * (long)width;

                for (int x = 0; x < width; x += 2)
                {
                    int i = x * 4;
                    int b0 = row0[i], g0 = row0[i + 1], r0 = row0[i + 2];
                    int b1 = row0[i + 4], g1 = row0[i + 5], r1 = row0[i + 6];
                    int b2 = row1[i], g2 = row1[i + 1], r2 = row1[i + 2];
                    int b3 = row1[i + 4], g3 = row1[i + 5], r3 = row1[i + 6];

                    yRow0[x] = Luma(r0, g0, b0);
                    yRow0[x + 1] = Luma(r1, g1, b1);
                    yRow1[x] = Luma(r2, g2, b2);
                    yRow1[x + 1] = Luma(r3, g3, b3);

                    // Adding 2 before the shift rounds the four-pixel average to nearest.
                    int rAvg = (r0 + r1 + r2 + r3 + 2) >> 2;
                    int gAvg = (g0 + g1 + g2 + g3 + 2) >> 2;
                    int bAvg = (b0 + b1 + b2 + b3 + 2) >> 2;

                    int cb = ((Ur * rAvg + Ug * gAvg + Ub * bAvg) >> 16) + 128;
                    int cr = ((Vr * rAvg + Vg * gAvg + Vb * bAvg) >> 16) + 128;
                    uv[x + 0] = Clamp(cb);
                    uv[x + 1] = Clamp(cr);
                }
            });
        }
    }

    /// <summary>
    /// The Y coefficients sum to 219/255 in 16.16, so white (255) gives 219 + 16 = 235 and black
    /// gives 16.
    /// </summary>
    private static byte Luma(int r, int g, int b) => Clamp(((Yr * r + Yg * g + Yb * b) >> 16) + 16);

    private static byte Clamp(int value) => value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
}
