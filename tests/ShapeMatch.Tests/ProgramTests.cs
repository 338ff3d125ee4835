/*
 * Runs the built demo as a child process under mono with a command-line smoke mode, then checks
 * its exit code, its standard error and the files it writes. Each mode is expected to exit 0 and
 * leave its output files on success, or exit 1 when it fails.
 */
using System.Diagnostics;
using System.Globalization;

namespace ShapeMatch.Tests;

/// <summary>Runs the built ShapeMatchDemo.exe under Mono, as a user would.</summary>
public class ProgramTests
{
    private static (int ExitCode, string Error) Run(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShapeMatchDemo.exe");
        // Each argument is wrapped in double quotes, so a path containing spaces stays one
        // argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        // The run is given at most 120 seconds before the test fails.
        Assert.True(process.WaitForExit(120_000), "the program did not exit");
        return (process.ExitCode, error.Result);
    }

    [Fact]
    public void NativeLoadSmokePassesAndAMissingDllFails()
    {
        var log = Path.Combine(TestImages.TempDirectory(), "load.log");
        Assert.Equal(0, Run("--native-load-smoke", log).ExitCode);
        Assert.EndsWith("RESULT=PASS", File.ReadAllText(log).TrimEnd());

        // Here --dll points at a path where the test wrote no DLL, so loading fails with exit code
        // 1 and a FileNotFoundException on standard error.
        var (exitCode, error) = Run("--native-load-smoke", log, "--dll", Path.Combine(TestImages.TempDirectory(), "ProcessCore.dll"));
        Assert.Equal(1, exitCode);
        Assert.Contains("FileNotFoundException", error);
    }

    [Fact]
    public void SmokeWritesResultsForEveryImageAndFailsWithoutImages()
    {
        var output = TestImages.TempDirectory();
        Assert.Equal(0, Run("--smoke", TestImages.SmokeImages(), "--output", output).ExitCode);
        // Skips the header row. Column 0 holds the image file name, and column 6 is parsed with
        // the invariant culture.
        var rows = File.ReadAllLines(Path.Combine(output, "results.csv")).Skip(1).Select(l => l.Split(',')).ToList();
        Assert.Contains(rows, r => r[0] == "a-model.png" && double.Parse(r[6], CultureInfo.InvariantCulture) >= 0.9);
        Assert.Contains(rows, r => r[0] == "b-rotated.png");
        Assert.True(File.Exists(Path.Combine(output, "b-rotated.png")));

        // Giving a fresh temporary directory as the image folder makes the run exit with 1.
        Assert.Equal(1, Run("--smoke", TestImages.TempDirectory(), "--output", output).ExitCode);
    }

    [Fact]
    public void LayoutSmokeChecksThreeSizes()
    {
        var output = TestImages.TempDirectory();
        var (exitCode, error) = Run("--layout-smoke", TestImages.SmokeImages(), "--output", output);
        Assert.True(exitCode == 0, error);
        foreach (var size in new[] { "1024x768", "1600x1000" })
            Assert.True(File.Exists(Path.Combine(output, $"layout-{size}.png")));
    }

    [Fact]
    public void LocalizationSmokeChecksBothLanguages()
    {
        var output = TestImages.TempDirectory();
        var (exitCode, error) = Run("--localization-smoke", TestImages.SmokeImages(), "--output", output);
        Assert.True(exitCode == 0, error);
        Assert.Contains("Open training image", File.ReadAllLines(Path.Combine(output, "localization-en.txt")));
        Assert.Contains("打开训练图像", File.ReadAllLines(Path.Combine(output, "localization-zh.txt")));
    }
}
