// Stand-in for SixLabors.ImageSharp.Drawing, whose releases are paid or not served here: the drawing calls
// that EmailConverter's PNG output makes. It paints for real on the ImageSharp image: shapes are filled as
// polygons, text as the glyph outlines that SixLabors.Fonts lays out. Not Six Labors' code.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public class RichTextOptions : TextOptions
    {
        public RichTextOptions(Font font) : base(font) { }
    }

    public static class DrawingExtensions
    {
        const int Subsamples = 4; // scanlines per pixel row, for anti-aliased edges; across a row the coverage is exact

        public static IImageProcessingContext Fill(this IImageProcessingContext context, Color color)
        {
            var size = context.GetCurrentSize();
            return Paint(context, color, [[new(0, 0), new(size.Width, 0), new(size.Width, size.Height), new(0, size.Height)]]);
        }

        public static IImageProcessingContext DrawLine(this IImageProcessingContext context, Color color, float thickness, params PointF[] points)
        {
            var segments = new List<Vector2[]>();
            for (int i = 1; i < points.Length; i++)
            {
                Vector2 start = points[i - 1], end = points[i];
                if (start == end) continue;
                var side = Vector2.Normalize(new Vector2(start.Y - end.Y, end.X - start.X)) * (thickness / 2);
                segments.Add([start + side, end + side, end - side, start - side]);
            }
            return Paint(context, color, segments);
        }

        public static IImageProcessingContext DrawText(this IImageProcessingContext context, string text, Font font, Color color, PointF origin)
            => context.DrawText(new RichTextOptions(font) { Origin = origin }, text, color);

        public static IImageProcessingContext DrawText(this IImageProcessingContext context, RichTextOptions textOptions, string text, Color color)
        {
            var outlines = new OutlineCollector();
            TextRenderer.RenderTextTo(outlines, text, textOptions);
            return Paint(context, color, outlines.Figures);
        }

        // Fills the polygons (non-zero winding) in the colour: their coverage becomes the alpha of an overlay
        // that is drawn over the image.
        static IImageProcessingContext Paint(IImageProcessingContext context, Color color, List<Vector2[]> polygons)
        {
            var size = context.GetCurrentSize();
            var points = polygons.SelectMany(p => p).ToList();
            if (points.Count == 0) return context;
            int left = Math.Max(0, (int)MathF.Floor(points.Min(p => p.X))), top = Math.Max(0, (int)MathF.Floor(points.Min(p => p.Y)));
            int right = Math.Min(size.Width, (int)MathF.Ceiling(points.Max(p => p.X))), bottom = Math.Min(size.Height, (int)MathF.Ceiling(points.Max(p => p.Y)));
            int width = right - left, height = bottom - top;
            if (width <= 0 || height <= 0) return context;

            var coverage = new float[width * height];
            var crossings = new List<(float X, int Direction)>();
            for (int row = 0; row < height * Subsamples; row++)
            {
                float y = top + (row + 0.5f) / Subsamples;
                crossings.Clear();
                foreach (var polygon in polygons)
                    for (int i = 0; i < polygon.Length; i++)
                    {
                        Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                        if ((a.Y <= y) != (b.Y <= y)) crossings.Add((a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X) - left, b.Y > a.Y ? 1 : -1));
                    }
                crossings.Sort((p, q) => p.X.CompareTo(q.X));
                int winding = 0;
                for (int i = 0; i + 1 < crossings.Count; i++)
                {
                    winding += crossings[i].Direction;
                    if (winding == 0) continue;
                    float from = Math.Max(crossings[i].X, 0), to = Math.Min(crossings[i + 1].X, width);
                    for (int x = (int)from; x < to; x++)
                        coverage[row / Subsamples * width + x] += (Math.Min(to, x + 1) - Math.Max(from, x)) / Subsamples;
                }
            }

            var pixel = color.ToPixel<Rgba32>();
            using var overlay = new Image<Rgba32>(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    overlay[x, y] = new Rgba32(pixel.R, pixel.G, pixel.B, (byte)(pixel.A * Math.Min(1f, coverage[y * width + x])));
            return context.DrawImage(overlay, new Point(left, top), 1f);
        }

        // Collects the glyph outlines that the text renderer hands back, curves flattened into polygons.
        sealed class OutlineCollector : IGlyphRenderer
        {
            const int CurveSteps = 8;
            public readonly List<Vector2[]> Figures = new();
            readonly List<Vector2> _figure = new();
            Vector2 _current;

            public void BeginFigure() => _figure.Clear();

            public void MoveTo(Vector2 point)
            {
                EndFigure();
                LineTo(point);
            }

            public void LineTo(Vector2 point)
            {
                _figure.Add(point);
                _current = point;
            }

            public void QuadraticBezierTo(Vector2 control, Vector2 point)
            {
                var start = _current;
                for (int i = 1; i <= CurveSteps; i++)
                {
                    float t = (float)i / CurveSteps, u = 1 - t;
                    LineTo(u * u * start + 2 * u * t * control + t * t * point);
                }
            }

            public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point)
            {
                var start = _current;
                for (int i = 1; i <= CurveSteps; i++)
                {
                    float t = (float)i / CurveSteps, u = 1 - t;
                    LineTo(u * u * u * start + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * point);
                }
            }

            public void EndFigure()
            {
                if (_figure.Count > 2) Figures.Add(_figure.ToArray());
                _figure.Clear();
            }

            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
            public void EndGlyph() => EndFigure();
            public void BeginText(in FontRectangle bounds) { }
            public void EndText() { }
            public TextDecorations EnabledDecorations() => TextDecorations.None;
            public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
        }
    }
}
