using System.Globalization;
using ProcessCore;

namespace ShapeMatchDemo;

/// <summary>
/// The UI language. Texts are written in Chinese, the source language, and looked up in one
/// Chinese→English table when English is selected; a text without an entry stays as written.
/// </summary>
public static class L
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["ShapeMatch 形状匹配"] = "ShapeMatch shape matching",
        ["打开训练图像"] = "Open training image",
        ["训练"] = "Train",
        ["打开搜索图像"] = "Open search image",
        ["查找"] = "Find",
        ["搜索"] = "Search",
        ["序号"] = "Index",
        ["角度"] = "Angle",
        ["尺度"] = "Scale",
        ["分数"] = "Score",
        ["图像文件"] = "Image files",
        ["原生库：{0}"] = "Native library: {0}",
        ["未训练模型"] = "No model trained",
        ["模型点数：精细 {0}，粗略 {1}"] = "Model points: fine {0}, coarse {1}",
        ["结果：{0}"] = "Results: {0}",
        ["请先打开训练图像。"] = "Open a training image first.",
        ["请先训练模型。"] = "Train a model first.",
        ["请先打开搜索图像。"] = "Open a search image first.",
        ["{0} 中没有图像。"] = "No image in {0}.",
        ["{0} 没有找到结果。"] = "{0}: no result found.",
        ["{0}：{1} 超出 {2}"] = "{0}: {1} lies outside {2}",
        ["{0}：{1} 与 {2} 重叠"] = "{0}: {1} overlaps {2}",
        ["{0} 界面文字为空或未翻译：{1}"] = "{0}: empty or untranslated texts: {1}",
        ["全局反转"] = "Global inversion",
        ["保持极性"] = "Preserve",
        ["局部反转"] = "Local inversion",
        ["不支持的语言：{0}"] = "Unsupported language: {0}",
        ["原生调用结果异常。"] = "The native call returned an unexpected result.",
        ["加载诊断日志：{0}"] = "Load diagnostic log: {0}",
        ["{0} 缺少参数。"] = "{0} is missing its value.",
        ["找不到指定原生 DLL。"] = "The specified native DLL was not found.",
        ["请先生成同配置的 ProcessCore x64，或使用 --dll 指定 ProcessCore.dll（依赖须在同目录）。"] =
            "Build ProcessCore x64 in the same configuration first, or point --dll at ProcessCore.dll (its dependencies must sit in the same folder).",
    };

    /// <summary>"zh" or "en".</summary>
    public static string Language { get; private set; } = SystemLanguage();

    /// <summary>
    /// Null keeps the system UI language; a value starting with "zh" or "en" selects that language.
    /// </summary>
    public static void SetLanguage(string? language)
    {
        language ??= SystemLanguage();
        if (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) Language = "zh";
        else if (language.StartsWith("en", StringComparison.OrdinalIgnoreCase)) Language = "en";
        else throw new ArgumentException(T("不支持的语言：{0}", language), nameof(language));
    }

    /// <summary>The Chinese source text in the current language, formatted with args.</summary>
    public static string T(string text, params object?[] args)
    {
        var translated = Language == "en" ? ToEnglish(text) : text;
        return args.Length == 0 ? translated : string.Format(translated, args);
    }

    internal static string ToEnglish(string text) => English.TryGetValue(text, out var english) ? english : text;

    /// <summary>An exception's message in the current language.</summary>
    public static string Error(Exception ex)
    {
        if (Language != "en" || ex is not ProcessCoreException native) return ex.Message;
        // The same function and code without detail give the message's leading part; the rest is
        // the detail.
        var plain = new ProcessCoreException(native.FunctionName, native.ErrorCode).Message;
        return $"ProcessCore.{native.FunctionName} failed, error code {native.ErrorCode}{native.Message.Substring(plain.Length)}";
    }

    private static string SystemLanguage() =>
        CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh" : "en";
}
