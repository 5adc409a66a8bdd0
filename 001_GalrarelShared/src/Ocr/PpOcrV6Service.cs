/*
 * Recognizes text in a bitmap using two ONNX models and a character dictionary held in shared
 * static state. The dictionary and both sessions are loaded lazily under one lock and freed by
 * Release. A detection model produces a probability map, which is turned into text boxes through
 * connected components split into row bands. Each box is padded, cropped, rotated if it is
 * vertical, resized to a fixed height and passed to the recognition model, whose output is
 * CTC-decoded into text. The words are mapped back to input coordinates, grouped into lines and
 * joined into a page. One Gate lock serializes every recognition run.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace Galrarel.Shared.Ocr;

/// <summary>The local OCR engine that runs the PP-OCRv6 Small ONNX models.</summary>
public static class PpOcrV6Service
{
    /// <summary>
    /// The file names are resolved next to the application base directory through Beside. IsReady
    /// and EnsureLoaded both depend on all three files existing there.
    /// </summary>
    private const string DetFile = "ppocrv6-small-det.onnx";
    private const string RecFile = "ppocrv6-small-rec.onnx";
    private const string DictFile = "ppocrv6-small-dict.txt";
    /// <summary>
    /// DetLimit caps the longest side of the detection input. DetThresh binarizes the probability
    /// map, and BoxThresh is the mean probability a component needs to survive. UnclipRatio
    /// controls how far each box is padded before cropping. DropScore is the average decode score
    /// below which text is discarded.
    /// </summary>
    private const int DetLimit = 4000;
    private const float DetThresh = 0.2f;
    private const float BoxThresh = 0.45f;
    private const float UnclipRatio = 1.4f;
    private const float DropScore = 0.5f;
    private const int RecHeight = 48;
    private const int RecMaxWidth = 3200;
    /// <summary>
    /// Recognize holds Gate for a whole run, so Release cannot dispose the sessions mid-run.
    /// EnsureLoaded locks the same object again, which works because Monitor locks are reentrant on
    /// the same thread.
    /// </summary>
    private static readonly object Gate = new();
    private static InferenceSession? _det;
    private static InferenceSession? _rec;
    private static string[]? _dict;

    /// <summary>
    /// This only checks that the files exist. A corrupt model still fails later, inside
    /// EnsureLoaded or Run.
    /// </summary>
    public static bool IsReady =>
        File.Exists(Beside(DetFile)) && File.Exists(Beside(RecFile)) && File.Exists(Beside(DictFile));

    /// <summary>
    /// Runs on the thread pool. Concurrent callers queue on Gate and run one after another.
    /// </summary>
    public static Task<OcrPage?> RecognizeAsync(SKBitmap bmp) =>
        Task.Run(() => Recognize(bmp))!;

    private static OcrPage? Recognize(SKBitmap bmp)
    {
        lock (Gate) return RecognizeLocked(bmp);
    }

    /// <summary>
    /// Detection runs on the prepared bitmap, so its boxes are in prepared-bitmap coordinates.
    /// Dividing by scale maps them back to the input bitmap: with scale 2, a box whose left edge is
    /// at 200 becomes 100.
    /// </summary>
    private static OcrPage RecognizeLocked(SKBitmap bmp)
    {
        EnsureLoaded();
        double scale = OcrBitmap.ScaleFor(bmp, 0);
        using var prepared = OcrBitmap.Prepare(bmp, scale);
        var boxes = Detect(prepared);
        if (boxes.Count == 0) return Empty();
        var words = new List<OcrWord>();
        foreach (var box in boxes)
        {
            // Text that RecognizeBox blanked for a low score comes back as "" and is skipped here,
            // as is whitespace-only text.
            string? text = RecognizeBox(prepared, box, OcrLanguages.DisplayUi());
            if (!string.IsNullOrWhiteSpace(text))
                words.Add(new OcrWord(text.Trim(), box.Left / scale, box.Top / scale, box.Width / scale, box.Height / scale));
        }
        if (words.Count == 0) return Empty();
        string lang = OcrLanguages.DisplayUi().Name;
        // For languages that OcrText treats as joined with spaces, the line's words are kept as
        // they are. For other languages they are passed through AlignMissingGlyphs together with
        // the joined line text before they are added to the page.
        var lines = GroupLines(words);
        var lineTexts = new List<string>();
        var pageWords = new List<OcrWord>();
        bool spaceJoined = OcrText.IsSpaceJoiningLanguage(lang);
        foreach (var line in lines)
        {
            string lineText = OcrText.JoinLine(line, lang);
            List<OcrWord> aligned = spaceJoined ? line : OcrText.AlignMissingGlyphs(lineText, line);
            lineTexts.Add(lineText);
            pageWords.AddRange(aligned);
        }
        return new OcrPage(string.Join(Environment.NewLine, lineTexts), pageWords, lang);
    }

    /// <summary>
    /// An empty page still carries the UI language name, so callers get a non-null page with no
    /// words rather than null.
    /// </summary>
    private static OcrPage Empty() => new("", Array.Empty<OcrWord>(), OcrLanguages.DisplayUi().Name);

    /// <summary>Scales the image to the detection size, runs the det model and extracts the text boxes.</summary>
    private static List<SKRect> Detect(SKBitmap src)
    {
        // DetSize produces multiples of 32. BoxesFromMap receives the source size so the boxes it
        // returns are already scaled back from map pixels.
        var (w, h) = DetSize(src.Width, src.Height);
        using var img = Resize(src, w, h);
        var tensor = ImageToDetTensor(img);
        var sess = _det ?? throw new InvalidOperationException("det session");
        // The tensor is bound to the model's first declared input name, so the name does not need
        // to be hard-coded.
        var input = NamedOnnxValue.CreateFromTensor(sess.InputMetadata.Keys.First(), tensor);
        try
        {
            using var results = sess.Run(new[] { input });
            return BoxesFromMap(results.First().AsTensor<float>(), src.Width, src.Height);
        }
        finally { (input as IDisposable)?.Dispose(); }
    }

    private static string? RecognizeBox(SKBitmap src, SKRect box, CultureInfo ui)
    {
        // This is the DB unclip offset, area × ratio / perimeter, with the perimeter being 2(w+h).
        // For a 100×20 box: 2000 × 1.4 / 240 ≈ 11.67 pixels of padding on each side. A degenerate
        // box uses 1.
        float outsideDistance = box.Width + box.Height <= 0
            ? 1f
            : box.Width * box.Height * UnclipRatio / (2f * (box.Width + box.Height));
        // Left and top are clamped into the image, and right and bottom to at least one past them.
        // The crop is therefore at least 1×1, even for a box sitting on the last row or column.
        int left = Math.Clamp((int)Math.Floor(box.Left - outsideDistance), 0, src.Width - 1);
        int top = Math.Clamp((int)Math.Floor(box.Top - outsideDistance), 0, src.Height - 1);
        int right = Math.Clamp((int)Math.Ceiling(box.Right + outsideDistance), left + 1, src.Width);
        int bottom = Math.Clamp((int)Math.Ceiling(box.Bottom + outsideDistance), top + 1, src.Height);
        // The crop is cleared to white first, so any area the draw leaves uncovered is white
        // rather than undefined memory.
        using var crop = new SKBitmap(right - left, bottom - top, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var cv = new SKCanvas(crop))
        {
            cv.Clear(SKColors.White);
            cv.DrawBitmap(src, new SKRect(left, top, right, bottom), new SKRect(0, 0, crop.Width, crop.Height));
        }
        // A crop taller than 1.2 times its width is treated as vertical text and rotated so the
        // text runs horizontally; a 30×40 crop rotates because 40 > 36. Otherwise a copy is used,
        // so work can be disposed on its own.
        using var work = crop.Height > crop.Width * 1.2 ? RotateCcw(crop) : crop.Copy();
        // Keeps the aspect ratio at height 48, clamped to a width between 8 and RecMaxWidth. A
        // 200×50 crop becomes 192×48.
        int w = Math.Clamp((int)Math.Ceiling(RecHeight * ((double)work.Width / work.Height)), 8, RecMaxWidth);
        using var resized = Resize(work, w, RecHeight);
        var tensor = ImageToRecTensor(resized);
        var sess = _rec ?? throw new InvalidOperationException("rec session");
        var meta = sess.InputMetadata;
        string imgName = meta.Keys.First();
        var named = NamedOnnxValue.CreateFromTensor(imgName, tensor);
        // If the model declares a second input, it receives a one-element tensor holding 1. Inputs
        // beyond the second are not supplied.
        NamedOnnxValue? auxInput = meta.Count > 1
            ? NamedOnnxValue.CreateFromTensor(meta.Keys.Skip(1).First(), new DenseTensor<float>(new[] { 1f }, new[] { 1 }))
            : null;
        try
        {
            var inputs = auxInput == null ? new[] { named } : new[] { named, auxInput };
            using var results = sess.Run(inputs);
            var (text, score) = DecodeCtc(results.First().AsTensor<float>(), ui);
            // Low-confidence text becomes "", which RecognizeLocked skips.
            return score < DropScore ? "" : text;
        }
        finally
        {
            (named as IDisposable)?.Dispose();
            (auxInput as IDisposable)?.Dispose();
        }
    }

    /// <summary>The counterpart of PaddleOCR's <c>db_postprocess.boxes_from_bitmap</c>: finds the connected components in the thresholded map and drops them by mean score.</summary>
    private static List<SKRect> BoxesFromMap(Tensor<float> map, int srcW, int srcH)
    {
        int height, width;
        // Accepts a rank-4 or rank-3 output and takes the last two dimensions as the map's height
        // and width.
        if (map.Dimensions.Length == 4) { height = map.Dimensions[2]; width = map.Dimensions[3]; }
        else if (map.Dimensions.Length == 3) { height = map.Dimensions[1]; width = map.Dimensions[2]; }
        else throw new InvalidOperationException("unexpected det output rank");
        int count = height * width;
        var binary = new byte[count];
        var raw = map.ToArray();
        // This is the start of the last height×width plane in the flattened data. With three
        // planes the offset is 2 × count; with one plane it is 0.
        int lastPlaneOffset = raw.Length / count * count - count;
        for (int i = 0; i < count; i++) binary[i] = raw[lastPlaneOffset + i] > DetThresh ? (byte)1 : (byte)0;

        // seen marks pixels already queued. The row arrays collect each row's pixel count and
        // x-extent for the current component only. touchedRows lists the rows to reset, so
        // resetting costs time in proportion to the component's size, not the map's height.
        var seen = new byte[count];
        var queue = new Queue<int>();
        var boxes = new List<SKRect>();
        float scaleX = (float)srcW / width;
        float scaleY = (float)srcH / height;
        var rowCount = new int[height];
        var rowMin = new int[height];
        var rowMax = new int[height];
        Array.Fill(rowMin, width);
        Array.Fill(rowMax, -1);
        var touchedRows = new List<int>();
        // Breadth-first flood fill over 4-connected foreground pixels, started from every pixel
        // not yet visited.
        for (int start = 0; start < count; start++)
        {
            if (binary[start] == 0 || seen[start] != 0) continue;
            queue.Enqueue(start);
            seen[start] = 1;
            int pixelCount = 0;
            double sum = 0;
            int minX = width, minY = height, maxX = 0, maxY = 0;
            touchedRows.Clear();
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                int x = current % width;
                int y = current / width;
                pixelCount++;
                // The sum uses the raw probabilities, not the binary mask, so the mean reflects
                // the model's confidence across the component.
                sum += raw[lastPlaneOffset + current];
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
                if (rowCount[y] == 0) touchedRows.Add(y);
                rowCount[y]++;
                rowMin[y] = Math.Min(rowMin[y], x);
                rowMax[y] = Math.Max(rowMax[y], x);
                TryEnqueue(binary, seen, queue, x - 1, y, width, height);
                TryEnqueue(binary, seen, queue, x + 1, y, width, height);
                TryEnqueue(binary, seen, queue, x, y - 1, width, height);
                TryEnqueue(binary, seen, queue, x, y + 1, width, height);
            }
            // Components under 8 pixels or below BoxThresh are dropped, but their row state is
            // still reset below.
            if (pixelCount >= 8 && sum / pixelCount >= BoxThresh)
            {
                // The component's full width sets the minimum pixel count per row that AddRowBoxes
                // uses to split it into bands.
                int componentSpan = maxX - minX + 1;
                AddRowBoxes(boxes, rowCount, rowMin, rowMax, minY, maxY, componentSpan, scaleX, scaleY, srcW, srcH);
            }
            foreach (int y in touchedRows) { rowCount[y] = 0; rowMin[y] = width; rowMax[y] = -1; }
            // Scanning stops once 3000 boxes exist. The total can exceed 3000 slightly, because
            // one component may add several boxes.
            if (boxes.Count >= 3000) break;
        }
        boxes.Sort((a, b) => a.Top.CompareTo(b.Top));
        return boxes;
    }

    /// <summary>Splits a component into consecutive row bands that hold enough pixels and adds one box per band.</summary>
    private static void AddRowBoxes(List<SKRect> boxes, int[] rowCount, int[] rowMin, int[] rowMax, int minY, int maxY, int span, float scaleX, float scaleY, int srcW, int srcH)
    {
        // A row needs at least span/20 pixels and never fewer than 2. A span of 300 needs 15
        // pixels and a span of 30 needs 2. Sparse rows end a band, which separates lines that are
        // joined only by thin bridges.
        int minPixels = Math.Max(2, span / 20);
        int first = -1;
        for (int y = minY; y <= maxY; y++)
        {
            bool active = rowCount[y] >= minPixels;
            // A band closes at its first sparse row. A band still open at maxY is closed after the
            // loop.
            if (!active && first >= 0) { AddTightBox(boxes, rowCount, rowMin, rowMax, first, y - 1, scaleX, scaleY, srcW, srcH); first = -1; }
            else if (active && first < 0) first = y;
        }
        if (first >= 0) AddTightBox(boxes, rowCount, rowMin, rowMax, first, maxY, scaleX, scaleY, srcW, srcH);
    }

    /// <summary>Fits a tight box to the band's actual pixel bounds; drops boxes that are too small.</summary>
    private static void AddTightBox(List<SKRect> boxes, int[] rowCount, int[] rowMin, int[] rowMax, int y0, int y1, float scaleX, float scaleY, int srcW, int srcH)
    {
        // Starting from y0 is valid because y0 is an active row, so its extent holds real values
        // rather than the reset sentinels.
        int minX = rowMin[y0], maxX = rowMax[y0], pixels = 0;
        for (int y = y0; y <= y1; y++)
        {
            pixels += rowCount[y];
            minX = Math.Min(minX, rowMin[y]);
            maxX = Math.Max(maxX, rowMax[y]);
        }
        // maxX < minX only happens when the band's rows still hold the reset values (min = width,
        // max = -1).
        if (pixels < 8 || maxX < minX) return;
        // The +1 makes the box cover the last pixel. With scaleX 2, minX 10 and maxX 19 give left
        // 20 and right 40.
        float left = minX * scaleX, top = y0 * scaleY, right = (maxX + 1) * scaleX, bottom = (y1 + 1) * scaleY;
        if (right - left < 3 || bottom - top < 3) return;
        boxes.Add(new SKRect(Math.Clamp(left, 0, srcW - 1), Math.Clamp(top, 0, srcH - 1),
            Math.Clamp(right, 0, srcW), Math.Clamp(bottom, 0, srcH)));
    }

    private static void TryEnqueue(byte[] mask, byte[] seen, Queue<int> queue, int x, int y, int w, int h)
    {
        // Casting to uint folds negative coordinates into the same upper-bound test, because -1
        // becomes a very large value.
        if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
        int idx = y * w + x;
        if (mask[idx] == 0 || seen[idx] != 0) return;
        seen[idx] = 1;
        queue.Enqueue(idx);
    }

    /// <summary>Groups the words into lines by their vertical centres and sorts each line from left to right.</summary>
    private static List<List<OcrWord>> GroupLines(List<OcrWord> words)
    {
        // Each word is compared with the existing lines from the newest backwards, using each
        // line's current mean centre and height. With a mean centre of 100 and a mean height of
        // 20, the tolerance is 10: a word centred at 108 joins the line, and one at 115 starts a
        // new line.
        var sorted = words.OrderBy(w => w.Y + w.Height / 2.0).ToList();
        var lines = new List<List<OcrWord>>();
        foreach (var w in sorted)
        {
            double cy = w.Y + w.Height / 2.0;
            List<OcrWord>? target = null;
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                var line = lines[i];
                double lineCy = 0, lineH = 0;
                foreach (var l in line) { lineCy += l.Y + l.Height / 2.0; lineH += l.Height; }
                lineCy /= line.Count; lineH /= line.Count;
                double tolerance = lineH * 0.5;
                // Sorted by Y: earlier lines are further above; once we're past tolerance no earlier one will match either.
                if (cy - lineCy > tolerance) break;
                if (Math.Abs(cy - lineCy) <= tolerance) { target = line; break; }
            }
            if (target == null) lines.Add(new List<OcrWord> { w });
            else target.Add(w);
        }
        foreach (var line in lines) line.Sort((a, b) => a.X.CompareTo(b.X));
        return lines;
    }

    private static (string text, float score) DecodeCtc(Tensor<float> tensor, CultureInfo ui)
    {
        var dict = _dict ?? throw new InvalidOperationException("dict");
        int width, classes, classStride, scoreStride;
        // The output is either [1, T, C] or [1, C, T]. The dimension closest to dictionary size +
        // 1, or the larger one, is taken as the classes. With a 6000-entry dictionary, [1, 6001,
        // 40] is read as transposed: 40 steps, 6001 classes, classStride 1, scoreStride 40.
        if (tensor.Dimensions.Length == 3)
        {
            int seq = tensor.Dimensions[1];
            int cls = tensor.Dimensions[2];
            int expected = dict.Length + 1;
            if (Math.Abs(cls - expected) <= Math.Abs(seq - expected) || cls > seq)
            {
                width = seq;
                classes = cls;
                classStride = cls;
                scoreStride = 1;
            }
            else
            {
                width = cls;
                classes = seq;
                classStride = 1;
                scoreStride = cls;
            }
        }
        else if (tensor.Dimensions.Length == 2) { width = tensor.Dimensions[0]; classes = tensor.Dimensions[1]; classStride = classes; scoreStride = 1; }
        else throw new InvalidOperationException("unexpected rec output rank");
        // Classes must equal the dictionary size + 1, for the blank at index 0, or + 2, for an
        // extra trailing space class. A mismatch throws, and ScreenOcr then falls back to Windows
        // OCR.
        bool extraSpace = classes == dict.Length + 2;
        if (!extraSpace && classes != dict.Length + 1) throw new InvalidOperationException(
            string.Format(CultureInfo.InvariantCulture, "dict {0} does not match classes {1}", dict.Length, classes));
        var data = tensor.ToArray();
        var sb = new StringBuilder();
        double total = 0;
        int used = 0;
        int prev = -1;
        for (int t = 0; t < width; t++)
        {
            // Keeps the top two classes of each step so that a non-blank runner-up can be offered
            // to PpOcrV6Prefer.
            int best = 0;
            int second = 0;
            float bestScore = float.NegativeInfinity;
            float secondScore = float.NegativeInfinity;
            int offset = t * classStride;
            for (int c = 0; c < classes; c++)
            {
                float score = data[offset + c * scoreStride];
                if (score > bestScore)
                {
                    second = best;
                    secondScore = bestScore;
                    bestScore = score;
                    best = c;
                }
                else if (score > secondScore)
                {
                    secondScore = score;
                    second = c;
                }
            }
            // CTC decode: skip blank (0) and repeats of the previous step.
            if (best != 0 && best != prev)
            {
                int chosen = best;
                // The runner-up is only considered when it is not blank. PpOcrV6Prefer.UseSecond
                // decides, based on the UI culture and both texts and scores, whether to take it.
                if (second != 0)
                {
                    string bestText = ClassText(dict, extraSpace, best);
                    string secondText = ClassText(dict, extraSpace, second);
                    if (PpOcrV6Prefer.UseSecond(ui, bestText, bestScore, secondText, secondScore)) chosen = second;
                }
                string text = ClassText(dict, extraSpace, chosen);
                if (!string.IsNullOrEmpty(text))
                {
                    sb.Append(text);
                    // Only emitted characters count toward the score. If nothing is emitted, the
                    // average is 0, which falls below DropScore.
                    total += chosen == best ? bestScore : secondScore;
                    used++;
                }
            }
            // prev follows the top class, even when the runner-up was emitted or the text was
            // empty. A blank step in between resets it, so a doubled letter separated by a blank
            // is kept.
            prev = best;
        }
        float average = used == 0 ? 0f : (float)(total / used);
        return (sb.ToString(), average);
    }

    private static string ClassText(string[] dict, bool extraSpace, int index)
    {
        // Index 0 is the blank. With an extra space class, the last index maps to " ". Every other
        // index is shifted down by one into the dictionary.
        if (index <= 0) return "";
        if (extraSpace && index == dict.Length + 1) return " ";
        return index - 1 < dict.Length ? dict[index - 1] : "";
    }

    private static DenseTensor<float> ImageToDetTensor(SKBitmap bmp)
    {
        ReadOnlySpan<float> mean = stackalloc float[] { 0.485f, 0.456f, 0.406f };
        ReadOnlySpan<float> std = stackalloc float[] { 0.229f, 0.224f, 0.225f };
        return ToChw(bmp, mean, std);
    }

    private static DenseTensor<float> ImageToRecTensor(SKBitmap bmp)
    {
        // The recognition input maps channel bytes 0–255 onto the range −1 to 1.
        ReadOnlySpan<float> mean = stackalloc float[] { 0.5f, 0.5f, 0.5f };
        ReadOnlySpan<float> std = stackalloc float[] { 0.5f, 0.5f, 0.5f };
        return ToChw(bmp, mean, std);
    }

    /// <summary>
    /// Reads four bytes per pixel in R, G, B order and ignores alpha, so the input must be
    /// Rgba8888, which Resize always produces. The output is a planar [1, 3, h, w] tensor.
    /// </summary>
    private static DenseTensor<float> ToChw(SKBitmap bmp, ReadOnlySpan<float> mean, ReadOnlySpan<float> std)
    {
        int w = bmp.Width, h = bmp.Height;
        // (pixel/255 - mean) / std
        var planeSize = w * h;
        var dst = new float[3 * planeSize];
        var src = bmp.Bytes;
        int rowBytes = bmp.RowBytes;
        for (int y = 0; y < h; y++)
        {
            int rowOffset = y * rowBytes;
            for (int x = 0; x < w; x++)
            {
                int srcIdx = rowOffset + x * 4;
                float r = src[srcIdx + 0] / 255f;
                float g = src[srcIdx + 1] / 255f;
                float b = src[srcIdx + 2] / 255f;
                int di = y * w + x;
                dst[di] = (r - mean[0]) / std[0];
                dst[planeSize + di] = (g - mean[1]) / std[1];
                dst[2 * planeSize + di] = (b - mean[2]) / std[2];
            }
        }
        return new DenseTensor<float>(dst, new[] { 1, 3, h, w });
    }

    /// <summary>
    /// Both sides are scaled so the longest side fits DetLimit, then rounded to a multiple of 32
    /// with a minimum of 32. A 1000×333 image becomes 992×320.
    /// </summary>
    private static (int w, int h) DetSize(int w, int h)
    {
        float ratio = 1f;
        int max = Math.Max(w, h);
        if (max > DetLimit) ratio = DetLimit / (float)max;
        int resizeW = Math.Max(32, (int)Math.Round(w * ratio / 32f) * 32);
        int resizeH = Math.Max(32, (int)Math.Round(h * ratio / 32f) * 32);
        return (resizeW, resizeH);
    }

    /// <summary>
    /// Returns a new opaque white Rgba8888 bitmap, which the caller must dispose.
    /// </summary>
    private static SKBitmap Resize(SKBitmap src, int w, int h)
    {
        var dst = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.White);
        using var paint = new SKPaint
        {
            FilterQuality = SKFilterQuality.Low,
            IsAntialias = false,
        };
        canvas.DrawBitmap(src, new SKRect(0, 0, src.Width, src.Height), new SKRect(0, 0, w, h), paint);
        return dst;
    }

    /// <summary>Rotates the image 90° counter-clockwise; used for vertical crops.</summary>
    private static SKBitmap RotateCcw(SKBitmap src)
    {
        // Width and height are swapped, and source pixel (x, y) moves to (y, W−1−x), so the
        // source's first column becomes the bottom row. Pixels are built in a managed buffer, then
        // copied into the bitmap's memory with alpha forced to 255.
        var dst = new SKBitmap(src.Height, src.Width, SKColorType.Rgba8888, SKAlphaType.Opaque);
        var data = src.Bytes;
        int srcStride = src.RowBytes;
        int dstStride = dst.RowBytes;
        var buffer = new byte[dstStride * dst.Height];
        for (int y = 0; y < src.Height; y++)
        {
            for (int x = 0; x < src.Width; x++)
            {
                int s = y * srcStride + x * 4;
                int newY = src.Width - 1 - x, newX = y;
                int d = newY * dstStride + newX * 4;
                buffer[d] = data[s];
                buffer[d + 1] = data[s + 1];
                buffer[d + 2] = data[s + 2];
                buffer[d + 3] = 255;
            }
        }
        var pixmap = dst.PeekPixels() ?? throw new InvalidOperationException("bitmap pixels");
        Marshal.Copy(buffer, 0, pixmap.GetPixels(), buffer.Length);
        return dst;
    }

    private static void EnsureLoaded()
    {
        // The fast path skips the lock once everything is loaded. Inside Recognize, Gate is
        // already held, so the inner lock simply re-enters.
        if (_det != null && _rec != null && _dict != null) return;
        lock (Gate)
        {
            if (_det != null && _rec != null && _dict != null) return;
            if (!IsReady) throw new FileNotFoundException("PP-OCRv6 Small models are missing.");
            // The options are disposed when this scope ends, after both sessions are created.
            // Intra-op threading uses half the logical processors, with a minimum of 1.
            using var so = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
            };
            // Line i of the dictionary becomes class i + 1. The dictionary is read again on every
            // attempt that reaches this point.
            _dict = File.ReadAllLines(Beside(DictFile));
            // A session already loaded by an earlier, failed attempt is kept, not loaded again.
            _det ??= new InferenceSession(Beside(DetFile), so);
            _rec ??= new InferenceSession(Beside(RecFile), so);
        }
    }

    /// <summary>
    /// Waits on Gate, so a running recognition finishes first. The next call reloads everything
    /// through EnsureLoaded.
    /// </summary>
    public static void Release()
    {
        lock (Gate)
        {
            _det?.Dispose(); _rec?.Dispose();
            _det = null; _rec = null; _dict = null;
        }
    }

    private static string Beside(string name) => Path.Combine(AppContext.BaseDirectory, name);
}
