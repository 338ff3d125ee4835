/*
 * Starts the demo by logging environment details to a diagnostic file, then finding, hashing and
 * loading ProcessCore.dll. It points the ProcessCore assembly's P/Invoke lookups at that loaded
 * handle. With --native-load-smoke it only checks one native call and exits. Otherwise it builds
 * MainForm and runs the localization, layout or regular smoke run when that option is given, or
 * else the interactive window. Any exception is logged with the loaded modules, reported, and
 * gives exit code 1.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ShapeMatchDemo;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment; the log records the apartment state so it
    /// can be checked.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // This default is set before anything can throw, so the catch block always has a log path
        // to write to.
        var nativeLoadSmokeLog = Path.Combine(Path.GetTempPath(), "ShapeMatchDemo-native-load.log");
        try
        {
            // Runs first so that later L.T messages, including argument errors from Option, use
            // the chosen language.
            L.SetLanguage(Option(args, "--language"));
            var nativeOption = Option(args, "--native-load-smoke");
            // The option's value serves both as the log path and as the switch for the native-only
            // check below.
            if (nativeOption != null) nativeLoadSmokeLog = Path.GetFullPath(nativeOption);
            Directory.CreateDirectory(Path.GetDirectoryName(nativeLoadSmokeLog)!);
            // WriteAllText starts a fresh log; everything after this appends to it.
            File.WriteAllText(nativeLoadSmokeLog,
                $"UTC={DateTime.UtcNow:O}\nProcess={Environment.ProcessPath}\nOS={RuntimeInformation.OSDescription}\nArchitecture={RuntimeInformation.ProcessArchitecture}\nBaseDirectory={AppContext.BaseDirectory}\nCurrentDirectory={Environment.CurrentDirectory}\nThread={Environment.CurrentManagedThreadId}, Apartment={Thread.CurrentThread.GetApartmentState()}\n");
            var nativePath = FindDll(Option(args, "--dll"));
            // The hash lets the log show exactly which binary was loaded.
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(nativePath)));
            File.AppendAllText(nativeLoadSmokeLog, $"DLL={nativePath}\nSHA256={sha}\n");
            // Module lists from before and after the load show which modules the load pulled in.
            LogModules(nativeLoadSmokeLog, "Before load");
            // UseDllDirectoryForDependencies searches the DLL's own folder for its dependencies,
            // which is why the error in FindDll asks for them to sit beside it.
            var nativeHandle = NativeLibrary.Load(
                nativePath,
                typeof(ProcessCore.ProcessCoreNative).Assembly,
                DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.SafeDirectories);
            File.AppendAllText(nativeLoadSmokeLog, "NativeLibrary.Load succeeded\n");
            LogModules(nativeLoadSmokeLog, "After load");
            // This must be registered before the first P/Invoke. A "ProcessCore.dll" import gets
            // the handle already loaded, and returning IntPtr.Zero leaves any other name to
            // default resolution.
            NativeLibrary.SetDllImportResolver(
                typeof(ProcessCore.ProcessCoreNative).Assembly,
                (name, assembly, _) => name == "ProcessCore.dll" ? nativeHandle : IntPtr.Zero);
            if (nativeOption != null)
            {
                // Interoperability validation only: calls the P/Invoke method
                // from a worker thread with an identity transform.
                var result = Task.Run(() => ProcessCore.ProcessCoreNative.AffineTransPointCS(
                        ProcessCore.AffineMatrix2D.Identity, new ProcessCore.AffinePoint2D(3, 4))).GetAwaiter().GetResult();
                // An identity matrix must return (3, 4) unchanged. Any other result throws into
                // the catch, which writes RESULT=FAIL.
                if (result.X != 3 || result.Y != 4) throw new InvalidOperationException(L.T("原生调用结果异常。"));
                File.AppendAllText(nativeLoadSmokeLog, "Worker-thread P/Invoke succeeded (identity affine)\nRESULT=PASS\n");
                return 0;
            }

            // This must run before the form is created.
            ApplicationConfiguration.Initialize();
            using var form = new MainForm(nativePath);
            // The first smoke option found, checked in this order, runs and returns without
            // showing the window. The output folder defaults to a folder in the temp directory.
            var localizationSmokeDir = Option(args, "--localization-smoke");
            if (localizationSmokeDir != null)
            {
                form.RunLocalizationSmoke(localizationSmokeDir, Option(args, "--output") ?? Path.Combine(Path.GetTempPath(), "ShapeMatchLocalizationSmoke"));
                return 0;
            }
            var layoutSmokeDir = Option(args, "--layout-smoke");
            if (layoutSmokeDir != null)
            {
                form.RunLayoutSmoke(layoutSmokeDir, Option(args, "--output") ?? Path.Combine(Path.GetTempPath(), "ShapeMatchLayoutSmoke"));
                return 0;
            }
            var smokeDir = Option(args, "--smoke");
            if (smokeDir != null)
            {
                form.RunSmoke(smokeDir, Option(args, "--output") ?? Path.Combine(Path.GetTempPath(), "ShapeMatchDemoSmoke"));
                return 0;
            }
            Application.Run(form);
            return 0;
        }
        catch (Exception ex)
        {
            // The nested try keeps a failed log write from replacing the original exception.
            try
            {
                File.AppendAllText(nativeLoadSmokeLog,
                    $"RESULT=FAIL\nHResult=0x{ex.HResult:X8}\n{ex}\n");
                LogModules(nativeLoadSmokeLog, "Failure modules");
            }
            catch { /* preserve the original error */ }
            // Smoke runs write to standard error instead of opening a dialog that would wait for a
            // click.
            if (args.Contains("--smoke") || args.Contains("--layout-smoke") || args.Contains("--native-load-smoke") || args.Contains("--localization-smoke"))
                Console.Error.WriteLine(ex);
            else
                MessageBox.Show(L.Error(ex) + "\n\n" + L.T("加载诊断日志：{0}", nativeLoadSmokeLog), "ShapeMatch Demo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Writes each module's name, file version and path. Enumeration errors are written to the log
    /// as a line instead of being thrown.
    /// </summary>
    private static void LogModules(string log, string stage)
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            File.AppendAllText(log, "--- " + stage + " ---\n");
            foreach (ProcessModule module in process.Modules)
                File.AppendAllText(log, $"{module.ModuleName} | {module.FileVersionInfo.FileVersion} | {module.FileName}\n");
        }
        catch (Exception ex)
        {
            File.AppendAllText(log, "Module enumeration failed: " + ex.Message + "\n");
        }
    }

    /// <summary>
    /// Returns the token after the first exact match of name, or null when it is absent. For
    /// example, ["--dll","a.dll"] yields "a.dll", while ["--dll"] or ["--dll","--smoke"] throws
    /// ArgumentException, so values can't begin with "--".
    /// </summary>
    private static string? Option(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        if (index < 0) return null;
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--")) throw new ArgumentException(L.T("{0} 缺少参数。", name));
        return args[index + 1];
    }

    /// <summary>
    /// The search order is an explicit path, which must exist, then the executable's folder, then
    /// the Release output beside the solution file in an ancestor folder; otherwise it throws.
    /// </summary>
    private static string FindDll(string? explicitPath)
    {
        if (explicitPath != null)
        {
            var full = Path.GetFullPath(explicitPath);
            if (!File.Exists(full)) throw new FileNotFoundException(L.T("找不到指定原生 DLL。"), full);
            return full;
        }

        var local = Path.Combine(AppContext.BaseDirectory, "ProcessCore.dll");
        if (File.Exists(local)) return local;

        // Development convenience: find the repository siblings without using a
        // machine-specific absolute path.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Open3DRepo.slnx")))
            {
                var candidate = Path.Combine(directory.FullName, "Open3DRepo", "bin", "x64", "Release", "net8.0-windows", "ProcessCore.dll");
                if (File.Exists(candidate)) return candidate;
            }
        }
        throw new FileNotFoundException(L.T("请先生成同配置的 ProcessCore x64，或使用 --dll 指定 ProcessCore.dll（依赖须在同目录）。"));
    }
}
