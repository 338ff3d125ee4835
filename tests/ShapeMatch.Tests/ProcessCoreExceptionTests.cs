/*
 * Checks how ProcessCoreException builds its message from a function name and an error code. A
 * meaning specific to the function overrides the shared one, an unknown code gets a fallback text,
 * and a detail string is appended in parentheses only when it is not empty.
 */
using ProcessCore;

namespace ShapeMatch.Tests;

public class ProcessCoreExceptionTests
{
    [Fact]
    public void FunctionSpecificMeaningWinsOverTheSharedTable()
    {
        Assert.Contains("图像读取失败", new ProcessCoreException("ReadImage", -1).Message);
        Assert.Contains("指定的模型或图像不存在", new ProcessCoreException("WriteImage", -1).Message);
        // Code -5 has a different meaning for each of these two functions.
        Assert.Contains("平面拟合参数无效", new ProcessCoreException("FitPlaneToObject3DModelRansac", -5).Message);
        Assert.Contains("指定窗口不存在", new ProcessCoreException("Close3DWindow", -5).Message);
    }

    [Fact]
    public void UnknownCodeFallsBackAndDetailIsAppendedOnlyWhenPresent()
    {
        var unknown = new ProcessCoreException("ReadImage", -42);
        Assert.Contains("未知原生错误", unknown.Message);
        Assert.Equal(-42, unknown.ErrorCode);
        // An empty detail gives the same message as no detail at all.
        Assert.Equal(new ProcessCoreException("X", -3, "").Message, new ProcessCoreException("X", -3).Message);
        Assert.EndsWith("(name=a)", new ProcessCoreException("X", -3, "name=a").Message);
    }
}
