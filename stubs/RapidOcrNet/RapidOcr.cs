// Stands in for RapidOcrNet 4.2.0 (it has net8/net10 builds only): PP-OCR detection (DB), line orientation and CTC recognition on Microsoft.ML.OnnxRuntime and SkiaSharp, with the members PaddleOcrEngine calls.
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace RapidOcrNet
{
    public sealed record RapidOcrOptions(bool DoAngle = true)
    {
        public static RapidOcrOptions PPOCRv6 { get; } = new();
    }

    public sealed class TextBlock
    {
        /// <summary>The line's box in image pixels: top-left, top-right, bottom-right, bottom-left.</summary>
        public SKPointI[] BoxPoints { get; init; } = Array.Empty<SKPointI>();
        public float BoxScore { get; init; }
        public string Text { get; init; } = "";
        public float TextScore { get; init; }
    }

    public sealed class OcrResult
    {
        public TextBlock[] TextBlocks { get; init; } = Array.Empty<TextBlock>();
    }

    public sealed class RapidOcr : IDisposable
    {
        // PP-OCR's own post-processing settings.
        private const float PixelThresh = 0.3f, BoxScoreThresh = 0.5f, UnclipRatio = 1.6f, MinBoxSide = 3f, TextScoreThresh = 0.5f, AngleThresh = 0.9f;
        private const int Padding = 50, MaxSideLen = 2048, RecHeight = 48, ClsWidth = 160, ClsHeight = 80;
        private static readonly float[] ImageNetMean = { 0.485f, 0.456f, 0.406f }, ImageNetStd = { 0.229f, 0.224f, 0.225f };
        private static readonly float[] HalfMean = { 0.5f, 0.5f, 0.5f }, HalfStd = { 0.5f, 0.5f, 0.5f };

        private InferenceSession? _det, _cls, _rec;
        private string[] _keys = Array.Empty<string>();

        public static SessionOptions GetDefaultSessionOptions(int numThreads) => new()
        {
            IntraOpNumThreads = numThreads,
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };

        /// <summary>Loads the three models; keysPath lists the recogniser's characters one a line (class 0 is CTC's blank, the class after the last line a space).</summary>
        public void InitModels(string detPath, string clsPath, string recPath, string keysPath, SessionOptions options)
        {
            _det = new InferenceSession(detPath, options);
            _cls = new InferenceSession(clsPath, options);
            _rec = new InferenceSession(recPath, options);
            _keys = File.ReadAllLines(keysPath).Select(l => l.TrimEnd('\r')).ToArray();
        }

        public OcrResult Detect(SKBitmap image, RapidOcrOptions options)
        {
            if (_det == null || _cls == null || _rec == null) throw new InvalidOperationException("InitModels has not run.");
            var blocks = new List<TextBlock>();
            foreach (var (points, boxScore) in DetectBoxes(image))
            {
                using var line = CropLine(image, points);
                if (options.DoAngle && IsUpsideDown(line)) Rotate180(line);
                var (text, textScore) = Recognize(line);
                if (text.Length > 0 && textScore >= TextScoreThresh)
                    blocks.Add(new TextBlock { BoxPoints = points, BoxScore = boxScore, Text = text, TextScore = textScore });
            }
            return new OcrResult { TextBlocks = blocks.ToArray() };
        }

        // ---------- detection: DB probability map → boxes ----------

        private List<(SKPointI[] Points, float Score)> DetectBoxes(SKBitmap image)
        {
            // A white margin lets lines that touch the edge be found; the long side is capped and both sides made multiples of 32.
            int pw = image.Width + 2 * Padding, ph = image.Height + 2 * Padding;
            float scale = Math.Min(1f, MaxSideLen / (float)Math.Max(pw, ph));
            int rw = Math.Max(32, (int)Math.Round(pw * scale / 32) * 32), rh = Math.Max(32, (int)Math.Round(ph * scale / 32) * 32);
            float sx = rw / (float)pw, sy = rh / (float)ph;

            float[] prob;
            using (var input = new SKBitmap(new SKImageInfo(rw, rh, SKColorType.Rgba8888, SKAlphaType.Premul)))
            {
                using (var canvas = new SKCanvas(input))
                using (var img = SKImage.FromBitmap(image))
                {
                    canvas.Clear(SKColors.White);
                    canvas.DrawImage(img, SKRect.Create(Padding * sx, Padding * sy, image.Width * sx, image.Height * sy), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                }
                prob = Run(_det!, ToTensor(input, rw, ImageNetMean, ImageNetStd));
            }

            var boxes = new List<(SKPointI[], float, float, float)>();
            var seen = new bool[rw * rh];
            var stack = new Stack<int>();
            var rowMin = new Dictionary<int, int>();
            var rowMax = new Dictionary<int, int>();
            for (int start = 0; start < prob.Length; start++)
            {
                if (seen[start] || prob[start] <= PixelThresh) continue;
                // One region of the thresholded map (4-connected); each row keeps its leftmost and rightmost pixel, enough for the hull.
                rowMin.Clear();
                rowMax.Clear();
                double sum = 0;
                int count = 0;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int p = stack.Pop(), x = p % rw, y = p / rw;
                    sum += prob[p];
                    count++;
                    rowMin[y] = rowMin.TryGetValue(y, out var mn) ? Math.Min(mn, x) : x;
                    rowMax[y] = rowMax.TryGetValue(y, out var mx) ? Math.Max(mx, x) : x;
                    if (x > 0) Visit(p - 1);
                    if (x < rw - 1) Visit(p + 1);
                    if (y > 0) Visit(p - rw);
                    if (y < rh - 1) Visit(p + rw);
                }
                if (count < 4 || sum / count < BoxScoreThresh) continue;

                var pts = new List<(double X, double Y)>();
                foreach (var kv in rowMin)
                {
                    pts.Add((kv.Value, kv.Key)); pts.Add((rowMax[kv.Key] + 1, kv.Key));
                    pts.Add((kv.Value, kv.Key + 1)); pts.Add((rowMax[kv.Key] + 1, kv.Key + 1));
                }
                var (cx, cy, w, h, ux, uy) = MinAreaRect(ConvexHull(pts));
                if (Math.Min(w, h) < MinBoxSide) continue;

                // Unclip: DB's maps are shrunk text; a rectangle grows on every side by area * ratio / perimeter.
                double d = w * h * UnclipRatio / (2 * (w + h));
                w += 2 * d;
                h += 2 * d;
                if (Math.Min(w, h) < MinBoxSide + 2) continue;

                var corners = new SKPointI[4];
                double[,] signs = { { -1, -1 }, { 1, -1 }, { 1, 1 }, { -1, 1 } };
                for (int i = 0; i < 4; i++)
                {
                    double x = cx + signs[i, 0] * ux * w / 2 - signs[i, 1] * uy * h / 2;
                    double y = cy + signs[i, 0] * uy * w / 2 + signs[i, 1] * ux * h / 2;
                    corners[i] = new SKPointI(
                        (int)Math.Round(Math.Min(Math.Max(x / sx - Padding, 0), image.Width - 1)),
                        (int)Math.Round(Math.Min(Math.Max(y / sy - Padding, 0), image.Height - 1)));
                }
                boxes.Add((corners, (float)(sum / count), (float)(cy / sy), (float)(cx / sx)));

                void Visit(int q)
                {
                    if (seen[q] || prob[q] <= PixelThresh) return;
                    seen[q] = true;
                    stack.Push(q);
                }
            }
            // Reading order: top to bottom, then left to right.
            return boxes.OrderBy(b => b.Item3).ThenBy(b => b.Item4).Select(b => (b.Item1, b.Item2)).ToList();
        }

        private static List<(double X, double Y)> ConvexHull(List<(double X, double Y)> pts)
        {
            // Andrew's monotone chain, counter-clockwise.
            var p = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
            if (p.Count < 3) return p;
            var hull = new List<(double X, double Y)>();
            for (int pass = 0; pass < 2; pass++)
            {
                int floor = hull.Count;
                foreach (var pt in p)
                {
                    while (hull.Count >= floor + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], pt) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(pt);
                }
                hull.RemoveAt(hull.Count - 1);
                p.Reverse();
            }
            return hull;

            static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>The smallest rectangle around the hull (one side lies on a hull edge): centre, size, and its width axis, the one nearer the horizontal, pointing right.</summary>
        private static (double Cx, double Cy, double W, double H, double Ux, double Uy) MinAreaRect(List<(double X, double Y)> hull)
        {
            var best = (Cx: 0d, Cy: 0d, W: 0d, H: 0d, Ux: 1d, Uy: 0d);
            double bestArea = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (len == 0) continue;
                double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (var p in hull)
                {
                    double u = p.X * ux + p.Y * uy, v = -p.X * uy + p.Y * ux;
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }
                double area = (maxU - minU) * (maxV - minV);
                if (area >= bestArea) continue;
                bestArea = area;
                double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;
                best = (cu * ux - cv * uy, cu * uy + cv * ux, maxU - minU, maxV - minV, ux, uy);
            }
            if (Math.Abs(best.Uy) > Math.Abs(best.Ux)) best = (best.Cx, best.Cy, best.H, best.W, -best.Uy, best.Ux);
            if (best.Ux < 0) best = (best.Cx, best.Cy, best.W, best.H, -best.Ux, -best.Uy);
            return best;
        }

        // ---------- one line: crop, orientation, recognition ----------

        /// <summary>The box's contents straightened into their own bitmap; a line much taller than wide (vertical text) is turned to lie flat.</summary>
        private static SKBitmap CropLine(SKBitmap image, SKPointI[] q)
        {
            float w = Math.Max(1f, Distance(q[0], q[1])), h = Math.Max(1f, Distance(q[0], q[3]));
            // Maps the crop's (0,0),(w,0),(0,h) to the box's top-left, top-right, bottom-left; the canvas draws with its inverse.
            var toImage = new SKMatrix((q[1].X - q[0].X) / w, (q[3].X - q[0].X) / h, q[0].X, (q[1].Y - q[0].Y) / w, (q[3].Y - q[0].Y) / h, q[0].Y, 0, 0, 1);
            toImage.TryInvert(out var toCrop);
            var crop = new SKBitmap(new SKImageInfo((int)Math.Round(w), (int)Math.Round(h), SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(crop))
            using (var img = SKImage.FromBitmap(image))
            {
                canvas.Clear(SKColors.White);
                canvas.SetMatrix(in toCrop);
                canvas.DrawImage(img, 0, 0, new SKSamplingOptions(SKCubicResampler.Mitchell));
            }
            if (crop.Height < crop.Width * 1.5f) return crop;

            var turned = new SKBitmap(new SKImageInfo(crop.Height, crop.Width, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(turned))
            {
                canvas.Translate(0, crop.Width);
                canvas.RotateDegrees(-90);
                canvas.DrawBitmap(crop, 0, 0);
            }
            crop.Dispose();
            return turned;
        }

        private static float Distance(SKPointI a, SKPointI b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        private bool IsUpsideDown(SKBitmap line)
        {
            using var input = Resize(line, ClsWidth, ClsHeight);
            var p = Run(_cls!, ToTensor(input, ClsWidth, ImageNetMean, ImageNetStd));
            // Classes: 0° and 180°.
            return p[1] > p[0] && p[1] >= AngleThresh;
        }

        private static void Rotate180(SKBitmap line)
        {
            using var copy = line.Copy();
            using var canvas = new SKCanvas(line);
            canvas.RotateDegrees(180, line.Width / 2f, line.Height / 2f);
            canvas.DrawBitmap(copy, 0, 0);
        }

        private (string Text, float Score) Recognize(SKBitmap line)
        {
            // Height 48, width by the line's aspect, in a tensor at least 320 wide whose right part stays 0, as PP-OCR pads.
            int width = Math.Max(1, (int)Math.Ceiling(RecHeight * line.Width / (double)line.Height));
            using var input = Resize(line, width, RecHeight);
            var output = Run(_rec!, ToTensor(input, Math.Max(320, (width + 7) / 8 * 8), HalfMean, HalfStd), out var dims);
            int steps = dims[1], classes = dims[2];

            var sb = new System.Text.StringBuilder();
            float scoreSum = 0;
            int kept = 0, previous = -1;
            for (int t = 0; t < steps; t++)
            {
                int best = 0;
                for (int c = 1; c < classes; c++)
                    if (output[t * classes + c] > output[t * classes + best]) best = c;
                // CTC: blanks and repeats of the previous step are dropped.
                if (best != 0 && best != previous)
                {
                    sb.Append(best - 1 < _keys.Length ? _keys[best - 1] : " ");
                    scoreSum += output[t * classes + best];
                    kept++;
                }
                previous = best;
            }
            return (sb.ToString(), kept == 0 ? 0 : scoreSum / kept);
        }

        // ---------- tensors ----------

        private static SKBitmap Resize(SKBitmap source, int width, int height)
        {
            var result = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(result);
            using var img = SKImage.FromBitmap(source);
            canvas.Clear(SKColors.White);
            canvas.DrawImage(img, SKRect.Create(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            return result;
        }

        /// <summary>NCHW floats in B, G, R order (PP-OCR trains on OpenCV's BGR images), normalised; columns past the bitmap stay 0.</summary>
        private static DenseTensor<float> ToTensor(SKBitmap bitmap, int tensorWidth, float[] mean, float[] std)
        {
            int h = bitmap.Height;
            var tensor = new DenseTensor<float>(new[] { 1, 3, h, tensorWidth });
            var px = bitmap.GetPixelSpan();
            int stride = bitmap.RowBytes;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int o = y * stride + x * 4;
                    for (int c = 0; c < 3; c++)
                        tensor[0, c, y, x] = (px[o + 2 - c] / 255f - mean[c]) / std[c];
                }
            return tensor;
        }

        private static float[] Run(InferenceSession session, DenseTensor<float> input) => Run(session, input, out _);

        private static float[] Run(InferenceSession session, DenseTensor<float> input, out int[] dims)
        {
            var inputs = new[] { NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), input) };
            using var results = session.Run(inputs);
            var output = results.First().AsTensor<float>();
            dims = output.Dimensions.ToArray();
            return output.ToArray();
        }

        public void Dispose()
        {
            _det?.Dispose();
            _cls?.Dispose();
            _rec?.Dispose();
            _det = _cls = _rec = null;
        }
    }
}
