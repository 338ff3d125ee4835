/*
 * Builds synthetic gray test images for shape matching: Shape draws an asymmetric figure into a
 * Blank buffer, Pose builds an affine matrix that Place hands to the native warp for moved, turned
 * or scaled copies, and Save writes any image as PNG. SmokeImages ties these together in a fresh
 * temporary folder, naming files so the model sorts before its copy.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ProcessCore;

namespace ShapeMatch.Tests;

/// <summary>Generated gray images: an asymmetric shape (an L with a disc) on a darker background.</summary>
internal static class TestImages
{
    public const byte Background = 30;
    public const byte Foreground = 220;

    public static ShapeImageArray Shape(int width, int height, double size = 1)
    {
        var data = Blank(width, height);
        // The centre is (width - 1) / 2, so a 100 x 90 image gives (49.5, 44.5), the same centre
        // SmokeImages passes to Pose.
        Draw(data, width, (width - 1) / 2.0, (height - 1) / 2.0, size);
        return new ShapeImageArray(data, width, height);
    }

    public static byte[] Blank(int width, int height) => Enumerable.Repeat(Background, width * height).ToArray();

    /// <summary>Draws the shape centred on (cx, cy); size 1 spans about 60 x 50 pixels.</summary>
    public static void Draw(byte[] data, int width, double cx, double cy, double size)
    {
        // Height is taken as data.Length / width, so the buffer must hold exactly width * height
        // bytes.
        for (var y = 0; y < data.Length / width; y++)
        for (var x = 0; x < width; x++)
        {
            double u = (x - cx) / size, v = (y - cy) / size;
            // Dividing by size scales the figure: a top bar, a left leg starting just below it (v
            // > -5 avoids re-testing the bar's edge), and a disc of radius 10 centred at (15, 12).
            var inside = (u is >= -30 and <= 30 && v is >= -25 and <= -5) || (u is >= -30 and <= -10 && v is > -5 and <= 25)
                || (u - 15) * (u - 15) + (v - 12) * (v - 12) <= 100;
            if (inside) data[y * width + x] = Foreground;
        }
    }

    /// <summary>T(target) · R(angle) · S(scale) · T(-centre), the forward map of AffineTransImageCS.</summary>
    public static AffineMatrix2D Pose(double centreX, double centreY, double targetX, double targetY, double angle, double scale = 1)
    {
        // Degrees become radians, and scale is folded into c and s; the translation terms make the
        // centre land exactly on the target.
        double a = angle * Math.PI / 180, c = Math.Cos(a) * scale, s = Math.Sin(a) * scale;
        return new AffineMatrix2D
        {
            M11 = c, M12 = -s, M13 = targetX - (c * centreX - s * centreY),
            M21 = s, M22 = c, M23 = targetY - (s * centreX + c * centreY)
        };
    }

    public static ShapeImageArray Place(ShapeImageArray model, AffineMatrix2D pose, int width, int height) =>
        ProcessCoreNative.AffineTransImageCS(model, pose, width, height, AffineInterpolation.Linear, Background);

    /// <summary>Saves a gray image as a PNG file and returns the path.</summary>
    public static string Save(ShapeImageArray image, string path)
    {
        using var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        var row = new byte[image.Width * 3];
        for (var y = 0; y < image.Height; y++)
        {
            // Integer division x / 3 copies each gray byte into all three colour channels.
            for (var x = 0; x < row.Length; x++) row[x] = image.Data[y * image.Stride + x / 3];
            // Rows are addressed by the bitmap's own stride, which can pad past Width * 3.
            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }
        bitmap.UnlockBits(data);
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    public static string TempDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ShapeMatchTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A folder with the training image first and a rotated, shifted copy second.</summary>
    public static string SmokeImages()
    {
        var dir = TempDirectory();
        var model = Shape(100, 90);
        Save(model, Path.Combine(dir, "a-model.png"));
        // The model centre moves to (170, 110) in a 320 x 240 frame, turned 30 degrees.
        Save(Place(model, Pose(49.5, 44.5, 170, 110, 30), 320, 240), Path.Combine(dir, "b-rotated.png"));
        return dir;
    }
}
