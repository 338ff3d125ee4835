/*
 * Turns a failed native call into an exception that carries the calling function's name and the
 * integer error code, with the message fixed once in the base constructor. BuildMessage looks for
 * text specific to that function and code, falls back to SharedMessage, which maps the code
 * through ProcessCoreErrorCode, and appends any detail last.
 */
using System;

namespace ProcessCore;

public class ProcessCoreException : Exception
{
    public int ErrorCode { get; }
    public string FunctionName { get; }

    /// <summary>
    /// The message is built before the get-only properties are assigned, because it is passed to
    /// the base constructor.
    /// </summary>
    public ProcessCoreException(string functionName, int errorCode, string? detail = null)
        : base(BuildMessage(functionName, errorCode, detail))
    {
        FunctionName = functionName;
        ErrorCode = errorCode;
    }

    private static string BuildMessage(string functionName, int errorCode, string? detail)
    {
        // Function-specific arms win over the shared table, so the same code can read differently
        // per function. For example, -6 from either plane fit gives the empty-cloud text, -5 from
        // the RANSAC fit explains its parameter limits, and -1 from an unlisted function goes to
        // SharedMessage.
        var message = functionName switch
        {
            "ReadImage" when errorCode == -1 => "图像读取失败，请检查文件路径、权限及图像格式",
            "TickProcessCore" when errorCode == -1 => "没有活动窗口，事件循环已结束",
            "FitPlaneToObject3DModelRansac" => errorCode switch
            {
                -5 => "平面拟合参数无效：距离阈值和迭代次数须大于0，ransac_n须至少为3",
                -6 => "点云为空，无法拟合平面",
                -7 => "平面拟合失败，未找到内点",
                _ => SharedMessage(errorCode)
            },
            "FitPlaneToObject3DModelLeastSquares" => errorCode switch
            {
                -6 => "点云为空，无法拟合平面",
                -7 => "平面拟合失败，点数不足或点分布退化",
                _ => SharedMessage(errorCode)
            },
            "SelectObject3DModelPoints" when errorCode == -2 => "点筛选轴无效，mode仅支持X、Y或Z",
            _ => SharedMessage(errorCode)
        };

        var text = $"ProcessCore.{functionName} 调用失败，错误码: {errorCode}，原因: {message}";
        // Detail is added in parentheses only when it is neither null nor empty.
        return string.IsNullOrEmpty(detail) ? text : $"{text} ({detail})";
    }

    private static string SharedMessage(int errorCode)
    {
        // Casting an int to an enum never throws, so a code with no matching member reaches the
        // last arm and gets the unknown-error text.
        return (ProcessCoreErrorCode)errorCode switch
        {
            ProcessCoreErrorCode.Ok => "操作成功",
            ProcessCoreErrorCode.ModelNotFound => "指定的模型或图像不存在，请先创建或加载对象并检查名称",
            ProcessCoreErrorCode.BufferTooSmall => "输出缓冲区容量不足，请按返回的所需数量分配",
            ProcessCoreErrorCode.InvalidArgument => "参数无效或超出支持范围，请检查尺寸、类型及选项",
            ProcessCoreErrorCode.NullPointer => "必需的输入或输出指针为空",
            ProcessCoreErrorCode.WindowNotFound => "指定窗口不存在，请先创建窗口并检查名称",
            ProcessCoreErrorCode.EmptyPointCloud => "点云为空",
            ProcessCoreErrorCode.PlaneFitFailed => "平面拟合失败",
            ProcessCoreErrorCode.FitError => "拟合失败，数据不足或无法满足拟合条件",
            ProcessCoreErrorCode.FunctionError => "原生函数执行失败，当前接口未返回更详细的原因",
            ProcessCoreErrorCode.LicenseInvalid =>
                "许可校验失败，请确认ProcessCore.dll同目录只有一个本机有效的LIC-*.license，"
                + "授权产品为MeasureApp且未过期；更换已缓存的许可后需重启进程，"
                + "并确认OpenSSL和zlib运行库齐全",
            _ => "未知原生错误，请核对ProcessCore.dll版本与接口定义"
        };
    }
}
