/*
 * Drives MainForm without showing it, and exercises the localization helper L. The first test runs
 * the open, train, open-search, find sequence the form requires. The second switches language and
 * checks translation, error formatting and the PolarityMode type converter in both directions.
 */
using ProcessCore;
using ShapeMatchDemo;

namespace ShapeMatch.Tests;

public class MainFormTests
{
    [Fact]
    public void OpenTrainAndFindGiveAResultAtTheShapesPlace()
    {
        var dir = TestImages.SmokeImages();
        using var form = new MainForm("ProcessCore.dll");
        // Train before any training image is opened throws, so the training image must be opened
        // first.
        Assert.Throws<InvalidOperationException>(() => form.Train());
        form.OpenTrainingImage(Path.Combine(dir, "a-model.png"));
        form.Train();
        form.OpenSearchImage(Path.Combine(dir, "b-rotated.png"));
        var result = Assert.Single(form.Find());
        Assert.InRange(result.CenterX, 169, 171);
        Assert.InRange(result.CenterY, 109, 111);
        Assert.InRange(result.Angle, 29, 31);
    }

    [Fact]
    public void LanguageSelectionFormattingAndErrors()
    {
        Assert.Throws<ArgumentException>(() => L.SetLanguage("xx"));
        // The language is process-wide state, so the finally block resets it with null for the
        // other tests.
        try
        {
            L.SetLanguage("en-US");
            Assert.Equal("Model points: fine 12, coarse 3", L.T("模型点数：精细 {0}，粗略 {1}", 12, 3));
            // A key with no English entry comes back unchanged.
            Assert.Equal("没有条目", L.T("没有条目"));
            Assert.Equal("ProcessCore.ReadImage failed, error code -1 (path=x)",
                L.Error(new ProcessCoreException("ReadImage", -1, "path=x")));
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(PolarityMode));
            Assert.Equal("Global inversion", converter.ConvertToString(PolarityMode.GlobalInversion));
            // Even with English selected, the converter still accepts the Chinese display name,
            // and the next checks show the reverse under Chinese.
            Assert.Equal(PolarityMode.LocalInversion, converter.ConvertFromString("局部反转"));
            L.SetLanguage("zh");
            Assert.Equal(PolarityMode.Preserve, converter.ConvertFromString("Preserve"));
            Assert.Equal("保持极性", converter.ConvertToString(PolarityMode.Preserve));
        }
        finally
        {
            L.SetLanguage(null);
        }
    }
}
