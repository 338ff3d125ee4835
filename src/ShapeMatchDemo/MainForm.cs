/*
 * Keeps the training bitmap, the search bitmap, the trained model's contour and the latest results
 * in fields. Train and Find read and replace these fields, and each change ends in UpdateState,
 * which refreshes the buttons, the status labels and the result list and repaints both views. Both
 * images go to ProcessCoreNative as 8-bit gray copies. A drag on the training view is turned from
 * zoomed view coordinates into image pixels to form the training region, and the paint handlers
 * map image pixels back onto the zoomed view. Find needs a trained contour and a search image, so
 * the steps run in this order: open a training image, train, open a search image, find.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ProcessCore;

namespace ShapeMatchDemo;

/// <summary>
/// The main window: a training side (image, dragged region, TrainingParameters) and a search side
/// (image, MatchingParameters, results). Opening, training and finding are methods that both the
/// buttons and the smoke modes call; they throw, and only the buttons turn errors into a message box.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Train creates the model under this name and Find searches by the same name, so Find always
    /// uses the model that the most recent Train created.
    /// </summary>
    private const string ModelName = "ShapeMatchDemo.Model";
    /// <summary>
    /// This is both the form's minimum client size and the first size that the layout smoke checks.
    /// </summary>
    private static readonly Size MinimumClient = new(960, 640);
    /// <summary>
    /// The extension of each file is lowercased before it is compared with this list, so ".PNG"
    /// also matches; the same extensions appear in the Browse dialog filter.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".bmp", ".jpg", ".jpeg", ".tif", ".tiff"];
    /// <summary>
    /// These are keys for L.T. "X" and "Y" have no table entry, so they stay as written in both
    /// languages. The order must match the values that UpdateState puts in each row.
    /// </summary>
    private static readonly string[] ResultColumns = ["序号", "X", "Y", "角度", "尺度", "分数"];

    private readonly string nativePath;
    private readonly TrainingParameters trainingParameters = new();
    private readonly MatchingParameters matchingParameters = new();

    private readonly ToolStrip toolStrip = new() { Name = "toolStrip", GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripButton openTrainingButton = new(), trainButton = new(), openSearchButton = new(), findButton = new();
    private readonly StatusStrip statusStrip = new() { Name = "statusStrip" };
    private readonly ToolStripStatusLabel nativeLabel = new(), modelLabel = new(), resultLabel = new();
    private readonly SplitContainer split = new() { Name = "split", Dock = DockStyle.Fill };
    private readonly GroupBox trainingGroup = new() { Name = "trainingGroup", Dock = DockStyle.Fill };
    private readonly GroupBox searchGroup = new() { Name = "searchGroup", Dock = DockStyle.Fill };
    private readonly PictureBox trainingView = ImageView("trainingView");
    private readonly PictureBox searchView = ImageView("searchView");
    private readonly PropertyGrid trainingGrid = new() { Name = "trainingGrid", Dock = DockStyle.Right, Width = 250 };
    private readonly PropertyGrid searchGrid = new() { Name = "searchGrid", Dock = DockStyle.Right, Width = 250 };
    private readonly ListView resultList = new()
    {
        Name = "resultList", Dock = DockStyle.Bottom, Height = 140, View = View.Details, FullRowSelect = true
    };

    /// <summary>
    /// The form owns both bitmaps. Opening a new image disposes the old one, and Dispose releases
    /// whatever is still held.
    /// </summary>
    private Bitmap? trainingImage, searchImage;
    /// <summary>The dragged region in training-image pixels; null trains on the whole image.</summary>
    private Rectangle? selection;
    /// <summary>
    /// The point where a drag starts, in training-image pixels. It is only set while a mouse button
    /// is held over a loaded training image.
    /// </summary>
    private Point? dragStart;
    /// <summary>
    /// Null means no model has been trained for the current training image. Find refuses to run and
    /// UpdateState disables its button while this is null.
    /// </summary>
    private ShapeModelContour? contour;
    /// <summary>
    /// Contour points are relative to the region that was trained. This offset is the region's
    /// top-left corner, and it places those points on the full training image.
    /// </summary>
    private Point contourOffset;
    private ShapeMatchResult[] results = [];
    /// <summary>
    /// This array runs parallel to results: entry i is the fine contour mapped into search-image
    /// pixels for results[i], and DrawSearch reads both arrays with the same index.
    /// </summary>
    private AffinePoint2D[][] resultContours = [];

    public MainForm(string nativePath)
    {
        this.nativePath = nativePath;
        MinimumSize = SizeFromClientSize(MinimumClient);
        ClientSize = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;

        toolStrip.Items.AddRange([openTrainingButton, trainButton, new ToolStripSeparator(), openSearchButton, findButton]);
        statusStrip.Items.AddRange([nativeLabel, modelLabel, resultLabel]);
        // Columns are created with empty headers; ApplyTexts fills them by index from
        // ResultColumns.
        foreach (var _ in ResultColumns) resultList.Columns.Add("", 80);
        trainingGrid.SelectedObject = trainingParameters;
        searchGrid.SelectedObject = matchingParameters;
        trainingGroup.Controls.AddRange([trainingView, trainingGrid]);
        searchGroup.Controls.AddRange([searchView, resultList, searchGrid]);
        split.Panel1.Controls.Add(trainingGroup);
        split.Panel2.Controls.Add(searchGroup);
        Controls.AddRange([split, toolStrip, statusStrip]);

        openTrainingButton.Click += (_, _) => Try(() => Browse(L.T("打开训练图像"), OpenTrainingImage));
        trainButton.Click += (_, _) => Try(Train);
        openSearchButton.Click += (_, _) => Try(() => Browse(L.T("打开搜索图像"), OpenSearchImage));
        findButton.Click += (_, _) => Try(() => Find());
        trainingView.Paint += (_, e) => Overlay(e.Graphics, trainingView, trainingImage, DrawTraining);
        searchView.Paint += (_, e) => Overlay(e.Graphics, searchView, searchImage, DrawSearch);
        // When no training image is loaded, a press leaves dragStart null, so Drag and MouseUp
        // change nothing.
        trainingView.MouseDown += (_, e) => dragStart = trainingImage == null ? null : ToImage(e.Location);
        trainingView.MouseMove += (_, e) => Drag(e.Location);
        trainingView.MouseUp += (_, e) =>
        {
            Drag(e.Location);
            // A click without a drag clears the region, which means the whole image.
            if (selection is { Width: < 2 } or { Height: < 2 }) selection = null;
            dragStart = null;
            trainingView.Invalidate();
        };
        // The splitter is placed on Load, once docking has sized the split, so each side starts at
        // half the width.
        Load += (_, _) => split.SplitterDistance = split.Width / 2;
        // ApplyTexts ends in UpdateState, which also sets the initial enabled state of the
        // buttons.
        ApplyTexts();
    }

    /// <summary>Sets every visible text through L.T; runs again after L.SetLanguage.</summary>
    public void ApplyTexts()
    {
        Text = L.T("ShapeMatch 形状匹配");
        openTrainingButton.Text = L.T("打开训练图像");
        trainButton.Text = L.T("训练");
        openSearchButton.Text = L.T("打开搜索图像");
        findButton.Text = L.T("查找");
        trainingGroup.Text = L.T("训练");
        searchGroup.Text = L.T("搜索");
        for (var i = 0; i < ResultColumns.Length; i++) resultList.Columns[i].Text = L.T(ResultColumns[i]);
        trainingGrid.Refresh();
        searchGrid.Refresh();
        UpdateState();
    }

    public void OpenTrainingImage(string path)
    {
        // The new file is loaded before the old bitmap is disposed, so a file that fails to load
        // leaves the current image in place.
        var image = LoadImage(path);
        trainingImage?.Dispose();
        trainingImage = image;
        trainingView.Image = image;
        // The old region and contour belong to the previous image, so they are dropped and the
        // model must be trained again before Find will run.
        selection = null;
        contour = null;
        UpdateState();
    }

    public void OpenSearchImage(string path)
    {
        // The file is loaded first for the same reason as in OpenTrainingImage.
        var image = LoadImage(path);
        searchImage?.Dispose();
        searchImage = image;
        searchView.Image = image;
        // The old results and contours describe the previous search image, so they are cleared.
        results = [];
        resultContours = [];
        UpdateState();
    }

    /// <summary>Trains on the dragged region (or the whole image) as 8-bit gray and shows its contour.</summary>
    public void Train()
    {
        if (trainingImage == null) throw new InvalidOperationException(L.T("请先打开训练图像。"));
        // With no dragged region, the whole image is trained.
        var region = selection ?? new Rectangle(Point.Empty, trainingImage.Size);
        ProcessCoreNative.CreateShapeModelFromArrayCS(Gray(trainingImage, region), ModelName, trainingParameters.ToOptions());
        contour = ProcessCoreNative.GetShapeModelContourCS(ModelName);
        // For example, a region at (40, 30) and a contour point at (5, 7) draw at (45, 37) on the
        // training image.
        contourOffset = region.Location;
        // Results from the previous model no longer apply, so they are cleared.
        results = [];
        resultContours = [];
        UpdateState();
    }

    /// <summary>Searches the search image and maps the model's fine contour onto every result.</summary>
    public ShapeMatchResult[] Find()
    {
        if (contour == null) throw new InvalidOperationException(L.T("请先训练模型。"));
        if (searchImage == null) throw new InvalidOperationException(L.T("请先打开搜索图像。"));
        var model = contour;
        results = ProcessCoreNative.FindShapeModelsFromArrayCS(
            Gray(searchImage, new Rectangle(Point.Empty, searchImage.Size)), ModelName, matchingParameters.ToOptions());
        // The fine contour is converted once to AffinePoint2D and then reused for every result.
        var fine = model.Fine.Select(p => new AffinePoint2D(p.X, p.Y)).ToArray();
        // For each result, GetShapeMatchTransformCS builds a matrix from the match and the model
        // size, and AffineTransPointsCS moves every fine point with it. As AffineTests shows, a
        // model 21×11 wide matched at (100, 50), 90 degrees and scale 2 sends the model centre
        // (10, 5) to (100, 50).
        resultContours = results.Select(r => ProcessCoreNative.AffineTransPointsCS(
            ProcessCoreNative.GetShapeMatchTransformCS(r, model.Width, model.Height), fine)).ToArray();
        UpdateState();
        return results;
    }

    /// <summary>
    /// Trains on the first image of dir and searches every image; writes results.csv and each
    /// image with its results drawn. Throws when dir has no image or an image gives no result.
    /// </summary>
    public void RunSmoke(string dir, string output)
    {
        // SmokeImages throws when there is no image. It sorts the files by name with ordinal
        // comparison, so images[0] is the first file by name, and that image is both trained on
        // and searched.
        var images = SmokeImages(dir);
        Directory.CreateDirectory(output);
        OpenTrainingImage(images[0]);
        Train();
        // Each row is formatted with the invariant culture, so decimals always use "." and never
        // collide with the comma separator.
        var csv = new StringBuilder("file,index,x,y,angle,scale,score\n");
        foreach (var path in images)
        {
            OpenSearchImage(path);
            var found = Find();
            var name = Path.GetFileName(path);
            // The first image without a result stops the run before results.csv is written.
            if (found.Length == 0) throw new InvalidOperationException(L.T("{0} 没有找到结果。", name));
            for (var i = 0; i < found.Length; i++)
                csv.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:0.###},{3:0.###},{4:0.###},{5:0.####},{6:0.####}",
                    name, i, found[i].CenterX, found[i].CenterY, found[i].Angle, found[i].Scale, found[i].Score));
            // DrawSearch draws in image pixels. On this 1:1 copy of the search image it needs no
            // Overlay transform.
            using var drawn = new Bitmap(searchImage!);
            using (var graphics = Graphics.FromImage(drawn)) DrawSearch(graphics);
            drawn.Save(Path.Combine(output, Path.GetFileNameWithoutExtension(path) + ".png"), ImageFormat.Png);
        }
        // The CSV is only written after every image has returned at least one result.
        File.WriteAllText(Path.Combine(output, "results.csv"), csv.ToString());
    }

    /// <summary>
    /// Opens, trains and finds on the first image, then checks at three client sizes that every
    /// visible control lies within its parent and no two visible siblings overlap.
    /// </summary>
    public void RunLayoutSmoke(string dir, string output)
    {
        var first = SmokeImages(dir)[0];
        Directory.CreateDirectory(output);
        OpenTrainingImage(first);
        Train();
        OpenSearchImage(first);
        Find();
        // The form must be shown on screen before layout and screen capture mean anything.
        ShowForCapture();
        var problems = new List<string>();
        foreach (var size in new[] { MinimumClient, new Size(1024, 768), new Size(1600, 1000) })
        {
            // After each resize the splitter is halved again and pending messages are processed,
            // so the layout is settled before it is checked and captured.
            ClientSize = size;
            split.SplitterDistance = split.Width / 2;
            Application.DoEvents();
            CheckLayout(this, $"{size.Width}x{size.Height}", problems);
            CaptureScreen(Path.Combine(output, $"layout-{size.Width}x{size.Height}.png"));
        }
        // Every size is checked and captured first; all problems are then reported together in one
        // exception.
        if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
    }

    /// <summary>
    /// For Chinese, then English: applies the texts, opens, trains and finds, and checks that no
    /// visible text is empty or, in English, holds CJK characters. Restores the starting language.
    /// </summary>
    public void RunLocalizationSmoke(string dir, string output)
    {
        var first = SmokeImages(dir)[0];
        Directory.CreateDirectory(output);
        // The starting language is restored in the finally block, even when a check throws.
        var original = L.Language;
        ShowForCapture();
        try
        {
            foreach (var language in new[] { "zh", "en" })
            {
                L.SetLanguage(language);
                ApplyTexts();
                // The whole workflow runs again in each language, so the status labels and result
                // headers carry real values in the texts being checked.
                OpenTrainingImage(first);
                Train();
                OpenSearchImage(first);
                Find();
                Application.DoEvents();
                var texts = VisibleTexts().ToList();
                File.WriteAllLines(Path.Combine(output, $"localization-{language}.txt"), texts);
                CaptureScreen(Path.Combine(output, $"localization-{language}.png"));
                // A text fails when it is blank, or when the language is English and the text
                // contains any CJK character.
                var bad = texts.Where(t => string.IsNullOrWhiteSpace(t) || (language == "en" && t.Any(IsCjk))).ToList();
                if (bad.Count > 0)
                    throw new InvalidOperationException(L.T("{0} 界面文字为空或未翻译：{1}", language, string.Join(" | ", bad)));
            }
        }
        finally
        {
            L.SetLanguage(original);
            ApplyTexts();
        }
    }

    /// <summary>
    /// These are the texts the localization smoke checks. Polarity names come from the type's
    /// converter, so the display name of each mode is checked as well.
    /// </summary>
    private IEnumerable<string> VisibleTexts()
    {
        yield return Text;
        yield return trainingGroup.Text;
        yield return searchGroup.Text;
        foreach (ToolStripItem item in toolStrip.Items)
            if (item is not ToolStripSeparator) yield return item.Text;
        foreach (ToolStripItem item in statusStrip.Items) yield return item.Text;
        foreach (ColumnHeader column in resultList.Columns) yield return column.Text;
        var converter = TypeDescriptor.GetConverter(typeof(PolarityMode));
        foreach (PolarityMode mode in Enum.GetValues(typeof(PolarityMode))) yield return converter.ConvertToString(mode) ?? "";
    }

    /// <summary>
    /// The first range covers the CJK radical, kana and unified ideograph blocks. The second covers
    /// the half- and full-width forms, which include full-width punctuation such as "：" and "，".
    /// </summary>
    private static bool IsCjk(char c) => c is >= '\u2E80' and <= '\u9FFF' or >= '\uFF00' and <= '\uFFEF';

    /// <summary>
    /// Each visible child must lie inside its parent's client rectangle. Each pair of visible
    /// siblings is compared once (i against later j) for overlap. The check then recurses into the
    /// child.
    /// </summary>
    private static void CheckLayout(Control parent, string size, List<string> problems)
    {
        var children = parent.Controls.Cast<Control>().Where(c => c.Visible).ToList();
        for (var i = 0; i < children.Count; i++)
        {
            var child = children[i];
            if (!parent.ClientRectangle.Contains(child.Bounds))
                problems.Add(L.T("{0}：{1} 超出 {2}", size, NameOf(child), NameOf(parent)));
            foreach (var sibling in children.Skip(i + 1))
                if (child.Bounds.IntersectsWith(sibling.Bounds))
                    problems.Add(L.T("{0}：{1} 与 {2} 重叠", size, NameOf(child), NameOf(sibling)));
            // Composite controls lay out their own parts.
            if (child is not PropertyGrid and not ListView) CheckLayout(child, size, problems);
        }
    }

    /// <summary>
    /// Controls without a Name are reported by their type name.
    /// </summary>
    private static string NameOf(Control control) => control.Name.Length > 0 ? control.Name : control.GetType().Name;

    /// <summary>
    /// The form is placed at the screen origin and shown, then pending messages are processed, so
    /// the window is on screen before CopyFromScreen reads it.
    /// </summary>
    private void ShowForCapture()
    {
        StartPosition = FormStartPosition.Manual;
        Location = Point.Empty;
        Show();
        Application.DoEvents();
    }

    /// <summary>
    /// A screen capture of the client area: under Mono, DrawToBitmap leaves child controls out.
    /// </summary>
    private void CaptureScreen(string path)
    {
        // Repaint and process messages first, so the capture shows the current state rather than a
        // stale frame.
        Refresh();
        Application.DoEvents();
        var bounds = RectangleToScreen(ClientRectangle);
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        bitmap.Save(path, ImageFormat.Png);
    }

    private static string[] SmokeImages(string dir)
    {
        // Sorting by file name with ordinal comparison makes the choice of the first image stable
        // across runs and cultures.
        var images = Directory.GetFiles(dir)
            .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray();
        if (images.Length == 0) throw new InvalidOperationException(L.T("{0} 中没有图像。", dir));
        return images;
    }

    /// <summary>
    /// Everything is rebuilt from the fields, so this can be called after any change; the result
    /// list is refilled from scratch each time.
    /// </summary>
    private void UpdateState()
    {
        trainButton.Enabled = trainingImage != null;
        findButton.Enabled = contour != null && searchImage != null;
        nativeLabel.Text = L.T("原生库：{0}", nativePath);
        modelLabel.Text = contour == null ? L.T("未训练模型") : L.T("模型点数：精细 {0}，粗略 {1}", contour.Fine.Length, contour.Coarse.Length);
        resultLabel.Text = L.T("结果：{0}", results.Length);
        resultList.BeginUpdate();
        resultList.Items.Clear();
        for (var i = 0; i < results.Length; i++)
        {
            var r = results[i];
            // Each value is formatted with at most three decimals in the invariant culture; for
            // example, 12.34567 shows as 12.346 and 3 shows as 3.
            resultList.Items.Add(new ListViewItem(new[] { i, r.CenterX, r.CenterY, r.Angle, r.Scale, r.Score }
                .Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)).ToArray()));
        }
        resultList.EndUpdate();
        trainingView.Invalidate();
        searchView.Invalidate();
    }

    /// <summary>
    /// Only the button handlers use this. An exception ends the action and is shown, in the current
    /// language through L.Error, in a message box titled with the form text.
    /// </summary>
    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.Error(ex), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Browse(string title, Action<string> open)
    {
        using var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = L.T("图像文件") + "|*.png;*.bmp;*.jpg;*.jpeg;*.tif;*.tiff"
        };
        // When the dialog is cancelled, nothing is opened and the current state stays unchanged.
        if (dialog.ShowDialog(this) == DialogResult.OK) open(dialog.FileName);
    }

    private static Bitmap LoadImage(string path)
    {
        using var stream = File.OpenRead(path);
        using var image = Image.FromStream(stream);
        // The image is copied into a new Bitmap, so the stream and the decoded image can be
        // disposed and the returned bitmap does not depend on the file.
        return new Bitmap(image);
    }

    /// <summary>
    /// The region as 8-bit gray with packed rows (luma weights 0.299, 0.587, 0.114). The whole
    /// bitmap is locked because libgdiplus writes a locked sub-rectangle back at the origin.
    /// </summary>
    private static ShapeImageArray Gray(Bitmap bitmap, Rectangle region)
    {
        // The bitmap is locked as 32bpp ARGB, so each pixel takes 4 bytes stored in the order
        // blue, green, red, alpha.
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // One row buffer is reused for every row of the region.
            var row = new byte[region.Width * 4];
            var gray = new byte[region.Width * region.Height];
            for (var y = 0; y < region.Height; y++)
            {
                // The start of row y of the region is at (region.Y + y) × Stride + region.X × 4.
                // For example, a region at (10, 20) in a bitmap with stride 400 starts its first
                // row at byte 8040.
                Marshal.Copy(data.Scan0 + (region.Y + y) * data.Stride + region.X * 4, row, 0, row.Length);
                for (var x = 0; x < region.Width; x++)
                    gray[y * region.Width + x] = (byte)((row[4 * x + 2] * 299 + row[4 * x + 1] * 587 + row[4 * x] * 114) / 1000);
            }
            // Rows are packed with no stride padding, so pixel (x, y) sits at y × width + x.
            return new ShapeImageArray(gray, region.Width, region.Height);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static PictureBox ImageView(string name) =>
        new() { Name = name, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.DimGray };

    /// <summary>Scale and offset of a zoomed image inside its PictureBox.</summary>
    private static (float Scale, float X, float Y) Fit(PictureBox view, Image image)
    {
        // The scale is the smaller of the two ratios, and the image is centred in the other
        // direction. For example, an 800×600 view with a 400×400 image gives scale 1.5 with
        // offsets (100, 0).
        var scale = Math.Min(view.ClientSize.Width / (float)image.Width, view.ClientSize.Height / (float)image.Height);
        return (scale, (view.ClientSize.Width - image.Width * scale) / 2, (view.ClientSize.Height - image.Height * scale) / 2);
    }

    private Point ToImage(Point location)
    {
        // This is the inverse of Fit. Results are clamped to 0 through the width or height
        // inclusive, so a drag past the edge of the image ends exactly on that edge.
        var (scale, x, y) = Fit(trainingView, trainingImage!);
        return new Point(
            Math.Max(0, Math.Min(trainingImage!.Width, (int)((location.X - x) / scale))),
            Math.Max(0, Math.Min(trainingImage.Height, (int)((location.Y - y) / scale))));
    }

    private void Drag(Point location)
    {
        if (dragStart is not { } start) return;
        var end = ToImage(location);
        // Taking the min and max of each coordinate gives a rectangle with non-negative size
        // whichever way the drag goes.
        selection = Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
        trainingView.Invalidate();
    }

    /// <summary>Draws in image pixels over a zoomed image.</summary>
    private static void Overlay(Graphics graphics, PictureBox view, Image? image, Action<Graphics> draw)
    {
        if (image == null) return;
        var (scale, x, y) = Fit(view, image);
        // Translating first and then scaling sends image pixel p to offset + p × scale, the same
        // mapping that Fit computes for the zoomed image.
        graphics.TranslateTransform(x, y);
        graphics.ScaleTransform(scale, scale);
        draw(graphics);
    }

    private void DrawTraining(Graphics graphics)
    {
        if (selection is { } region)
        {
            // The pen width is in image pixels, so the outline grows with the zoom.
            using var pen = new Pen(Color.Yellow, 1);
            graphics.DrawRectangle(pen, region);
        }
        if (contour == null) return;
        foreach (var p in contour.Fine) graphics.FillRectangle(Brushes.Lime, contourOffset.X + p.X, contourOffset.Y + p.Y, 1, 1);
        // Coarse points are drawn as 2×2 squares offset by one pixel, so each square sits around
        // its point.
        foreach (var p in contour.Coarse) graphics.FillRectangle(Brushes.OrangeRed, contourOffset.X + p.X - 1, contourOffset.Y + p.Y - 1, 2, 2);
    }

    private void DrawSearch(Graphics graphics)
    {
        using var pen = new Pen(Color.Red, 1);
        for (var i = 0; i < results.Length; i++)
        {
            // These points are already in search-image pixels, so no offset is added.
            foreach (var p in resultContours[i]) graphics.FillRectangle(Brushes.Lime, (float)p.X, (float)p.Y, 1, 1);
            float x = (float)results[i].CenterX, y = (float)results[i].CenterY;
            // A 10-pixel red cross marks the centre of each match.
            graphics.DrawLine(pen, x - 5, y, x + 5, y);
            graphics.DrawLine(pen, x, y - 5, x, y + 5);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            trainingImage?.Dispose();
            searchImage?.Dispose();
        }
        base.Dispose(disposing);
    }
}
