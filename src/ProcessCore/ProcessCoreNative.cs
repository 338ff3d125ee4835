/*
 * Wraps the native ProcessCore library's image, shape-matching, 2D affine, 3D point-cloud and
 * viewer functions as static managed methods. Each public method forwards to a private extern
 * declaration and passes string names that key images, models and windows held inside the native
 * library, so an object created by one call is referred to by name in later calls. Apart from the
 * -1 that TickProcessCoreCS treats as "not initialized", every native status goes through
 * ThrowIfFailed, which logs any nonzero code to standard error and throws ProcessCoreException.
 * Buffers passed as raw pointers are pinned with GCHandle or PinnedShapeImage only while the
 * native call runs. Viewer calls expect InitializeProcessCoreCS first, followed by repeated
 * TickProcessCoreCS calls.
 */
using System;
using System.Runtime.InteropServices;

namespace ProcessCore;

/// <summary>
/// ProcessCore 原生库的 P/Invoke 桥接层
///
/// 所有核心 C++ 函数的 C# 包装。错误码统一为 int 返回值：
///   0 = 成功
///  -3 = 参数无效
///  -4 = 图像打开失败
///  -6 = 内存分配失败
///
/// 使用方需确保原生库已安装到输出目录或 PATH 中
/// </summary>
public static class ProcessCoreNative
{
    /// <summary>
    /// Every DllImport in the class binds to this library name with the Cdecl convention. The
    /// runtime resolves the library on the first call into it, so a missing library surfaces as an
    /// exception at that first call rather than when this class loads.
    /// </summary>
    private const string DllName = "ProcessCore.dll";

    // ==================== HomMat3D：模型间的 3×4 齐次变换矩阵 ====================
    // 与 HALCON 的 HomMat3D 类似，为最佳实践的简化版：用于「基准 3D 模型 → 任意平面」的
    // 齐次变换及相关运算，不包含与 HALCON 完全一致的相机投影表述；参见 Minor/readme_HomMat3D.md。
    /// <summary>HomMat3D 浮点元素个数</summary>
    public const int HomMat3DSize = 7;
    /// <summary>RotationFlag = 0：rotationMatrix 已是 3×3 列主序旋转矩阵</summary>
    public const int HOM_ROT_AXIS_ANGLE = 0;
    /// <summary>RotationFlag = 1：欧拉 XYZ 顺序</summary>
    public const int HOM_ROT_EULER_XYZ = 1;
    /// <summary>RotationFlag = 2：欧拉 ZYX 顺序</summary>
    public const int HOM_ROT_EULER_ZYX = 2;

    // ==================== P/Invoke 声明 ====================

    /// <summary>读取图像文件到内存缓冲区，读取后可使用所有图像处理函数处理</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ReadImage(string imagePath, string imageName);

    /// <summary>将处理后的图像写出到文件</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WriteImage(string imageName, string outputPath);

    /// <summary>获取图像尺寸信息：宽度、高度、通道数、位深度</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetImageInfo(
        string imageName,
        ref int width, ref int height, ref int channels, ref int depth);

    /// <summary>获取图像全局最大最小像素值</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetImageMinMax(
        string imageName,
        ref float minValue, ref float maxValue);

    /// <summary>将图像原始数据拷贝到调用者提供的缓冲区，用于自定义处理或转为 C# 托管类型</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetImageData(
        string imageName,
        nint dataBuffer, int bufferSize);

    /// <summary>阈值化：大于 thresholdValue 的像素设为 255，否则设为 0</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ThresholdImage(
        string imageName, string outputName, float thresholdValue);

    /// <summary>截断灰度：将 [minValue, maxValue] 外的像素裁剪到边界值，区间内保持原值</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TruncateImage(
        string imageName, string outputName,
        float minValue, float maxValue);

    /// <summary>数据类型转换：targetDepth 使用 CV depth flag</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertImageType(
        string imageName, string outputName, int targetDepth);

    /// <summary>均值滤波（核尺寸须为正奇数）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int MeanFilterImage(
        string imageName, string outputName, int kernelSize);

    /// <summary>高斯滤波</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GaussianFilterImage(
        string imageName, string outputName, int kernelSize, float sigma);

    /// <summary>中值滤波（适合去椒盐噪声）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int MedianFilterImage(
        string imageName, string outputName, int kernelSize);

    /// <summary>双边滤波（保边去噪，耗时较长）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int BilateralFilterImage(
        string imageName, string outputName,
        int kernelSize, float sigmaColor, float sigmaSpace);

    /// <summary>Canny 边缘检测（输出 CV_8UC1，边缘为 255）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CannyEdgeDetection(
        string imageName, string outputName,
        float threshold1, float threshold2);

    /// <summary>形态学腐蚀</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ErodeImage(
        string imageName, string outputName,
        int kernelSize, int kernelShape);

    /// <summary>形态学膨胀</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DilateImage(
        string imageName, string outputName,
        int kernelSize, int kernelShape);

    /// <summary>形态学开运算（先腐蚀再膨胀，去噪点）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OpenImage(
        string imageName, string outputName,
        int kernelSize, int kernelShape);

    /// <summary>形态学闭运算（先膨胀再腐蚀，填小孔）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CloseImage(
        string imageName, string outputName,
        int kernelSize, int kernelShape);

    /// <summary>形态学梯度（膨胀 − 腐蚀，突出边缘）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int MorphologicalGradientImage(
        string imageName, string outputName,
        int kernelSize, int kernelShape);

    /// <summary>顶帽变换（原图 − 开运算，亮细节）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TopHatImage(
        string imageName, string outputName,
        int kernelSize, int kernelShape);

    /// <summary>黑帽变换（闭运算 − 原图，暗背景上亮细节）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int BlackHatImage(
        string imageName, string outputName,
        int kernelSize, int kernelShape);

    /// <summary>轮廓查找并绘制到图像上（输出 CV_8UC3，轮廓为绿色）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FindContoursInImage(
        string imageName, string outputName,
        int mode, int method);

    /// <summary>获取单像素灰度值</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetImagePixelValue(
        string imageName, int x, int y, ref float pixelValue);

    /// <summary>
    /// Sequential layout makes the field order below the byte layout that the native side reads.
    /// Reordering or retyping these fields changes what AffineTransImage, CreateShapeModelFromArray
    /// and FindShapeModelsFromArray receive. Instances are built only inside PinnedShapeImage,
    /// which fills them from a pinned managed array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShapeImageView
    {
        /// <summary>
        /// Address of the first pixel of the pinned array. It stays valid only until the owning
        /// PinnedShapeImage is disposed, because freeing its handle lets the GC move or collect the
        /// array.
        /// </summary>
        public nint Data;
        /// <summary>
        /// Width, Height and Stride are copied from the ShapeImageArray as they are; nothing here
        /// recomputes the stride from the width.
        /// </summary>
        public int Width, Height, Stride;
        /// <summary>
        /// Set to the element count of the pinned array and widened to ulong, so the native side
        /// receives a bound on how far past Data it may read or write.
        /// </summary>
        public ulong DataLength;
    }

    /// <summary>
    /// The match and the matrix cross the boundary by reference (in and out), so ShapeMatchResult
    /// and AffineMatrix2D must keep a layout that matches the native side.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetShapeMatchTransform(
        in ShapeMatchResult match, int width, int height, out AffineMatrix2D matrix);

    /// <summary>
    /// The inverse reaches callers only when the status is zero, because InvertAffineTransform2DCS
    /// throws before returning on any other status.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int InvertAffineTransform2D(in AffineMatrix2D matrix, out AffineMatrix2D inverse);

    /// <summary>
    /// Argument order matters: the wrapper documents the result as first applied, then second, so
    /// swapping the two arguments gives a different composite.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ComposeAffineTransform2D(
        in AffineMatrix2D first, in AffineMatrix2D second, out AffineMatrix2D result);

    /// <summary>
    /// Both the point and the matrix go in by reference, and the transformed point comes back
    /// through the out parameter.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AffineTransPoint(
        in AffineMatrix2D matrix, in AffinePoint2D point, out AffinePoint2D result);

    /// <summary>
    /// count says how many input points to read and capacity how many results may be written.
    /// AffineTransPointsCS passes equal values because it sizes results to points.Length. [Out]
    /// makes the marshaler copy the filled results back into the managed array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AffineTransPoints(
        in AffineMatrix2D matrix,
        [In] AffinePoint2D[] points,
        int count,
        [Out] AffinePoint2D[] results,
        int capacity);

    /// <summary>
    /// Both views come from PinnedShapeImage instances, so source and destination pixels stay
    /// pinned for the whole call. interpolation carries an AffineInterpolation value cast to int,
    /// and borderValue carries a byte widened to int.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AffineTransImage(
        in ShapeImageView image,
        in AffineMatrix2D matrix,
        in ShapeImageView output,
        int interpolation,
        int borderValue);

    /// <summary>
    /// Filled on every GetShapeModelContour call, including the sizing call made with null buffers.
    /// This is how GetShapeModelContourCS learns how many coarse and fine points to allocate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShapeModelContourInfo
    {
        /// <summary>
        /// Width and Height are passed on unchanged to ShapeModelContour. The two counts drive
        /// array allocation and the final trim in GetShapeModelContourCS.
        /// </summary>
        public int Width, Height, CoarseCount, FineCount;
    }

    /// <summary>
    /// GetShapeModelContourCS first calls this with null arrays and zero capacities and requires a
    /// zero status back. It then calls it again with arrays sized from the reported counts.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetShapeModelContour(
        string modelName,
        [Out] ShapeContourPoint[] coarse,
        int coarseCapacity,
        [Out] ShapeContourPoint[] fine,
        int fineCapacity,
        out ShapeModelContourInfo info);

    /// <summary>
    /// This signature sends the mask as a raw pointer. The wrapper calls it with 0 when there is no
    /// mask, which arrives natively as a null pointer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateShapeModelFromArray(
        in ShapeImageView image,
        string modelName,
        in ShapeModelCreateOptions options,
        nint mask);

    /// <summary>
    /// EntryPoint binds this second managed signature to the same native CreateShapeModelFromArray
    /// symbol. It differs only in passing the mask as a ShapeImageView by reference, which arrives
    /// natively as a pointer to that view.
    /// </summary>
    [DllImport(DllName, EntryPoint = "CreateShapeModelFromArray", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateShapeModelFromArrayWithMask(
        in ShapeImageView image,
        string modelName,
        in ShapeModelCreateOptions options,
        in ShapeImageView mask);

    /// <summary>
    /// Writes the model stored under modelName to outputPath. The model must first have been
    /// created with CreateShapeModelFromArrayCS or loaded with ReadShapeModelCS under that name.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WriteShapeModel(string modelName, string outputPath);

    /// <summary>
    /// capacity limits how many results may be written into results, and resultCount reports how
    /// many were found. FindShapeModelsFromArrayCS compares that count with its buffer length when
    /// the status is BufferTooSmall.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FindShapeModelsFromArray(
        in ShapeImageView image,
        string modelName,
        in ShapeMatchOptions options,
        [Out] ShapeMatchResult[] results,
        int capacity,
        out int resultCount);

    /// <summary>
    /// Stores the model from the file under modelName, after which later calls address it the same
    /// way as a model built in memory.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ReadShapeModel(string inputPath, string modelName);

    /// <summary>从深度图（CV_32FC1）创建3D点云模型</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateObject3DModelFromDepthMap(
        string imageName,
        string modelName,
        PointCloudContext context);

    /// <summary>从内存中的深度图数据创建3D点云模型（无需先写入ProcessCore）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateObject3DModelFromDepthMapData(
        nint depthMapData,
        int width,
        int height,
        string modelName,
        PointCloudContext context);

    /// <summary>从内存中的点云数据创建3D点云模型</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateObject3DModelFromPointCloudData(
        nint pointCloudData,
        int numPoints,
        string modelName);

    /// <summary>用RANSAC鲁棒平面拟合点云模型（抗离群点，默认方法）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FitPlaneToObject3DModelRansac(
        string modelName,
        string outputName,
        float distanceThreshold,
        int ransacN,
        double[] planeCoefficients,
        int maxIterations);

    /// <summary>显示3D平面模型（白色矩形+法线方向箭头）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DisplayPlane(string winName, string modelName,
                                            float pointSize, string color);

    /// <summary>用最小二乘拟合平面（快速但对离群点敏感）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FitPlaneToObject3DModelLeastSquares(
        string modelName,
        double[] planeCoefficients);

    /// <summary>用已计算的平面系数创建平面点云模型</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreatePlaneModelFromCoefficients(
        double[] planeCoefficients,
        string outputName,
        float[] bounds,
        float[] preferredNormal);

    /// <summary>从 CreatePlaneModelFromCoefficients 生成的平面 PCD 创建齐次矩阵</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int PlaneToHomMat3D(string planeModelName, float[] homMat3D);

    /// <summary>从 3×3 旋转矩阵和平移向量创建 3×4 齐次矩阵（7 个 float）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CreateHomMat3D(
        float[] rotationMatrix,
        float[] translationVector,
        float[] homMat3D,
        int rotationFlag);

    /// <summary>反求齐次矩阵的逆（输出 7 个 float）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int InvertHomMat3D(float[] homMat3D, float[] invertedHomMat3D);

    /// <summary>将 3D 齐次矩阵应用到已加载的 3D 模型上</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TransformObject3DModel(
        string modelName,
        float[] homMat3D,
        string outputModelName);

    /// <summary>按 XY 多边形裁剪 3D 模型点云</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ClipObject3DModelWithRegion(
        string modelName,
        float[] xPos,
        float[] yPos,
        int numPoints,
        string outputModelName);

    /// <summary>获取 3D 模型点数</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Get3DModelPointCount(string modelName, ref int pointCount);

    /// <summary>带拓扑信息的三角化：利用传感器方向图3×3邻域填充三角形</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TriangulateObject3DModelWithGrid(
        string modelName,
        int width,
        int height,
        string outputModelName,
        int stride);

    /// <summary>将 3D 模型点云投影到平面坐标系（HALCON-like Rectify / Gridding）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ProjectObject3DModelToPlane(
        string modelName,
        string planeModelName,
        string outputDepthImageName,
        string outputXMapName,
        string outputYMapName,
        float invalid);

    /// <summary>用「射线×平面」DLT 投影 + float UV 双线性 Gather</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ProjectObject3DModelToPlaneWithRay(
        string modelName,
        string planeModelName,
        string outputDepthImageName,
        out double xOrigin,
        out double yOrigin,
        float xStep,
        float yStep,
        float invalid);

    /// <summary>将 3D 模型写出为文件（.pcd / .ply）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WriteObject3DModelToFile(
        string modelName,
        string outputPath);

    /// <summary>从 .pcd / .ply 文件读取 3D 模型到内存</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ReadObject3DModelFromFile(
        string inputPath,
        string modelName);

    /// <summary>按 Z 轴范围筛选 3D 模型点</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SelectObject3DModelPoints(
        string modelName,
        string mode,
        float min,
        float max,
        string outputModelName);

    /// <summary>获取 3D 模型的 XYZ 坐标数组</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Get3DModelPoints(
        string modelName,
        nint xyz,
        ref int pointCount);

    /// <summary>初始化点云内存池</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int InitializePointCloudPool(int totalPoints);

    /// <summary>释放点云内存池</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FreePointCloudPool();

    /// <summary>回收全部 3D 模型</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int RecycleAll3DModels();

    /// <summary>回收指定 3D 模型</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Recycle3DModel(string modelName);

    /// <summary>释放全部 3D 模型内存</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FreeAll3DModels();

    /// <summary>将图像灰度值裁剪到指定范围并线性缩放到 0~255（归一化）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ScaleImageRange(
        string imageName, string outputName,
        float minValue, float maxValue);

    /// <summary>关闭指定3D显示窗口</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Close3DWindow(string winName);

    // ==================== 非阻塞显示 P/Invoke ====================

    /// <summary>初始化 ProcessCore（创建 Open3D 可视化器）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int InitializeProcessCore();

    /// <summary>单帧更新：处理事件 + 渲染帧（在主窗口 Timer 中调用）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TickProcessCore();

    /// <summary>创建一个新的 3D 显示窗口（返回窗口句柄供 PictureBox 嵌入）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Open3DWindow(string winName, int width, int height, out nint handle);

    /// <summary>关闭所有独立 3D 查看器窗口（不影响主窗口嵌入的窗口）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int CloseAllViewerWindows();

    /// <summary>关闭 ProcessCore（释放 Open3D 可视化器）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ShutdownProcessCore();

    /// <summary>显示3D窗口（受 Tick 循环驱动）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Show3DWindow(string winName);

    /// <summary>显示3D点云模型</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DisplayPointCloud(string winName, string modelName,
                                                 float pointSize, string color);

    /// <summary>从3D窗口移除一个几何体（用于VTK残留清理）</summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int RemoveDisplayElement(string winName, string modelName);

    /// <summary>
    /// 初始化 ProcessCore 非阻塞模式。
    /// 必须在各种 3D 显示操作之前调用。
    /// </summary>
    /// <exception cref="ProcessCoreException">非阻塞模式初始化失败</exception>
    public static void InitializeProcessCoreCS()
    {
        // Must run before Show3DWindowCS and the display calls. A failure throws with no detail
        // text, since only the function name identifies it.
        ThrowIfFailed(InitializeProcessCore(), nameof(InitializeProcessCore));
    }

    /// <summary>
    /// 显示一个 3D 窗口（受 Tick 循环管理）。
    /// 首次显示时创建独立窗口；后续显示复用已有窗口。
    /// 关闭窗口后需调用 <see cref="Close3DWindowCS"/> 重置，才可新建。
    /// </summary>
    /// <exception cref="ProcessCoreException">非阻塞模式未初始化，或窗口创建失败</exception>
    public static void Show3DWindowCS(string winName)
    {
        // The window name is both the native key and the exception detail. Calling this before
        // InitializeProcessCoreCS is documented as a failure, so it throws rather than returning.
        ThrowIfFailed(Show3DWindow(winName), nameof(Show3DWindow), $"name={winName}");
    }

    /// <summary>
    /// 执行单帧更新：处理事件 + 渲染帧。
    /// </summary>
    /// <returns>
    /// 单帧渲染成功返回 <c>true</c>（正常每帧）；
    /// <c>false</c> 表示非阻塞模式尚未初始化，调用方应停止调用。
    /// </returns>
    /// <exception cref="ProcessCoreException">单帧更新失败</exception>
    public static bool TickProcessCoreCS()
    {
        // The raw code is kept so that -1 can be told apart from real failures before
        // ThrowIfFailed sees it.
        int ret = TickProcessCore();
        // Returning false instead of throwing lets a timer loop stop calling without exception
        // handling every tick. Any other nonzero code still throws on the next line.
        if (ret == -1) return false; // 非阻塞模式未初始化
        ThrowIfFailed(ret, nameof(TickProcessCore));
        // Any zero status means a frame was processed and rendered.
        return true;
    }

    /// <summary>
    /// 显示一个已加载到内存的 3D 点云模型。
    /// 必须在调用 <see cref="Show3DWindowCS"/> 显示窗口后才调用，
    /// 否则模型不会出现在屏幕上。
    /// </summary>
    /// <param name="winName">
    /// 目标窗口名（如 <c>"MainWin"</c> 或 <c>"DepthMapWindow"</c>）。
    /// </param>
    /// <param name="modelName">
    /// 要显示的模型 ID（由 <see cref="CreateObject3DModelFromDepthMapCS"/> 创建）。
    /// </param>
    /// <param name="pointSize">点渲染大小（像素）。</param>
    /// <param name="color">
    /// 颜色：<c>null</c> = 强度自动着色（灰度）；
    /// <c>"red"</c>、<c>"green"</c>、<c>"blue"</c>、<c>"white"</c> 或 <c>"#RRGGBB"</c>。
    /// </param>
    /// <exception cref="ProcessCoreException">参数无效或模型不存在</exception>
    public static void DisplayPointCloudCS(string winName, string modelName,
                                            float pointSize = 1.0f, string? color = null)
    {
        // A null color is marshaled as a null string pointer; the parameter doc above gives that
        // case intensity-based grey shading.
        ThrowIfFailed(DisplayPointCloud(winName, modelName, pointSize, color),
            nameof(DisplayPointCloud), $"win={winName}, model={modelName}");
    }

    /// <summary>
    /// 在 3D 窗口中显示一个平面模型。
    /// 白色矩形边框围绕平面范围，法线方向用蓝色箭头标记。
    /// </summary>
    /// <param name="winName">目标窗口名（如 <c>"DepthMapWindow"</c>）。</param>
    /// <param name="modelName">平面模型 ID（由 <see cref="CreatePlaneModelFromCoefficients"/> 创建）。</param>
    /// <param name="pointSize">点渲染大小（像素）。</param>
    /// <param name="color">平面颜色（"white"/"red"/"green"/"blue"/"#RRGGBB"）。</param>
    /// <exception cref="ProcessCoreException">参数无效或模型不存在</exception>
    public static void DisplayPlaneCS(string winName, string modelName,
                                       float pointSize = 1.0f, string? color = null)
    {
        // Follows the same pattern as DisplayPointCloudCS. The plane model is expected to come
        // from CreatePlaneModelFromCoefficientsCS, and both names appear in the exception detail.
        ThrowIfFailed(DisplayPlane(winName, modelName, pointSize, color),
            nameof(DisplayPlane), $"win={winName}, model={modelName}");
    }

    /// <summary>
    /// 从 3D 显示中移除一个已显示的模型（用于 VTK 残留清理）。
    /// </summary>
    /// <param name="winName">目标窗口名（如 <c>"DepthMapWindow"</c>）。</param>
    /// <param name="modelName">要移除的模型 ID。</param>
    /// <exception cref="ProcessCoreException">参数无效</exception>
    public static void RemoveDisplayElementCS(string winName, string modelName)
    {
        // Removes only the named model from the named window. Both names go into the exception
        // detail so a failure identifies the pair.
        ThrowIfFailed(RemoveDisplayElement(winName, modelName),
            nameof(RemoveDisplayElement), $"win={winName}, model={modelName}");
    }

    /// <summary>
    /// 创建一个 3D 查看器窗口。如果窗口已存在则返回现有句柄。
    /// 返回的句柄可用于 Windows API <c>SetParent</c> 将窗口嵌入 PictureBox。
    /// </summary>
    /// <param name="winName">窗口名（如 <c>"DepthMapWindow"</c>）。</param>
    /// <param name="width">窗口宽度（像素）。</param>
    /// <param name="height">窗口高度（像素）。</param>
    /// <returns>GLFW 窗口原生句柄（<c>HWND</c>），用于 SetParent 嵌入。</returns>
    /// <exception cref="ProcessCoreException">窗口创建失败</exception>
    public static nint CreateViewerWindowCS(string winName, int width, int height)
    {
        // handle is set through the native out parameter. Because ThrowIfFailed throws first on
        // failure, callers only ever receive a handle from a successful call. The requested size
        // appears in the detail as width x height.
        ThrowIfFailed(Open3DWindow(winName, width, height, out nint handle),
            nameof(Open3DWindow), $"name={winName}, {width}x{height}");
        return handle;
    }

    /// <summary>
    /// 关闭指定名称的 3D 显示窗口。同时移除该窗口绑定的 callback 以防野指针。
    /// </summary>
    /// <param name="winName">要关闭的窗口名。</param>
    /// <exception cref="ProcessCoreException">参数无效</exception>
    public static void Close3DWindowCS(string winName)
    {
        // Per the summary, calling this is what allows a new window to be created later under the
        // same name through Show3DWindowCS.
        ThrowIfFailed(Close3DWindow(winName), nameof(Close3DWindow), $"name={winName}");
    }

    /// <summary>
    /// 关闭所有独立 3D 查看器窗口，但保留主窗口（PicBox 嵌入）。
    /// </summary>
    /// <exception cref="ProcessCoreException">操作失败</exception>
    public static void CloseAllViewerWindowsCS()
    {
        // Takes no names; failures throw with no detail text.
        ThrowIfFailed(CloseAllViewerWindows(), nameof(CloseAllViewerWindows));
    }

    /// <summary>
    /// 关闭 ProcessCore 非阻塞模式并释放 Open3D 可视化器资源。
    /// 应在程序退出前调用。
    /// </summary>
    /// <exception cref="ProcessCoreException">关闭失败</exception>
    public static void ShutdownProcessCoreCS()
    {
        // Counterpart of InitializeProcessCoreCS, releasing what that call set up.
        ThrowIfFailed(ShutdownProcessCore(), nameof(ShutdownProcessCore));
    }

    // ==================== 图像处理扩展 API ====================

    private static int CvDepthToElemSize(int depth) => depth switch
    {
        0 or 1 => 1,
        2 or 3 or 7 => 2,
        4 or 5 => 4,
        6 => 8,
        _ => throw new ProcessCoreException(nameof(CvDepthToElemSize), (int)ProcessCoreErrorCode.InvalidArgument, $"未知 depth: {depth}")
    };

    /// <summary>
    /// 读取图像文件到内存缓冲区。读取成功后可使用所有图像处理函数处理此图像；
    /// 图像离开 C++ 后可用 <see cref="WriteImageCS"/> 写出到文件。
    /// </summary>
    /// <param name="imagePath">图像文件路径（支持 bmp/png/jpg 等 OpenCV 支持的格式）。</param>
    /// <param name="imageName">图像在内存中的名称（后续函数引用的内存引用名）。</param>
    public static void ReadImageCS(string imagePath, string imageName)
    {
        // imageName becomes the key that every later image call in this class uses to refer to the
        // loaded pixels. Both path and name go into the detail so a failed read shows which file
        // was attempted.
        ThrowIfFailed(ReadImage(imagePath, imageName), nameof(ReadImage),
            $"path={imagePath}, name={imageName}");
    }

    /// <summary>
    /// 将处理后的图像写出到文件。格式由 <paramref name="outputPath"/> 扩展名决定。
    /// </summary>
    /// <param name="imageName">图像内存引用名。</param>
    /// <param name="outputPath">输出文件路径。</param>
    public static void WriteImageCS(string imageName, string outputPath)
    {
        // The output format follows the extension of outputPath. imageName must name an image
        // already held natively, either read from disk or produced by one of the processing calls.
        ThrowIfFailed(WriteImage(imageName, outputPath), nameof(WriteImage),
            $"name={imageName}, path={outputPath}");
    }

    /// <summary>
    /// 获取图像尺寸与像素类型信息。
    /// </summary>
    public static void GetImageInfoCS(string imageName,
        out int width, out int height, out int channels, out int depth)
    {
        // C# requires variables passed by ref to be definitely assigned, so all four out
        // parameters start at zero before the native call fills them.
        width = height = channels = depth = 0;
        // depth comes back as an OpenCV depth code. GetImageDataCS later turns it into bytes per
        // channel through CvDepthToElemSize.
        ThrowIfFailed(GetImageInfo(imageName, ref width, ref height, ref channels, ref depth),
            nameof(GetImageInfo), $"name={imageName}");
    }

    /// <summary>
    /// 获取图像全局最大最小像素值。
    /// </summary>
    public static void GetImageMinMaxCS(string imageName,
        out float minValue, out float maxValue)
    {
        // Zeroed for the same reason as in GetImageInfoCS: ref arguments must be assigned first.
        minValue = maxValue = 0;
        // The native side fills both values through ref. On success they hold the global minimum
        // and maximum of the named image.
        ThrowIfFailed(GetImageMinMax(imageName, ref minValue, ref maxValue),
            nameof(GetImageMinMax), $"name={imageName}");
    }

    /// <summary>
    /// 将图像原始数据拷贝到调用者提供的缓冲区中。拷贝后调用者可进行自定义处理或转为 C# 托管类型。
    /// </summary>
    /// <param name="imageName">图像内存引用名。</param>
    /// <param name="dataBuffer">输出数据缓冲区指针。调用前需通过 GetImageInfo 获知所需缓冲区大小。</param>
    /// <param name="bufferSize">输出缓冲区字节大小。</param>
    public static void GetImageDataCS(string imageName,
        nint dataBuffer, int bufferSize)
    {
        // The caller owns dataBuffer and must keep it allocated and unmoved during the call.
        // bufferSize tells the native side how many bytes it may write. The byte[] overload below
        // computes that size and pins its own array.
        ThrowIfFailed(GetImageData(imageName, dataBuffer, bufferSize),
            nameof(GetImageData), $"name={imageName}, bufferSize={bufferSize}");
    }

    /// <summary>
    /// 获取图像像素数据到 byte[]，空图返回空数组。
    /// </summary>
    public static byte[] GetImageDataCS(string imageName)
    {
        // Dimensions, channel count and depth are read first so that the buffer can be sized
        // exactly before the copy.
        GetImageInfoCS(imageName, out int w, out int h, out int ch, out int depth);

        // An image with a zero or negative dimension or channel count returns an empty array,
        // without a second native call.
        if (w <= 0 || h <= 0 || ch <= 0)
            return Array.Empty<byte>();

        // Maps the OpenCV depth code to bytes per channel: codes 0 and 1 give 1, codes 2, 3 and 7
        // give 2, codes 4 and 5 give 4, and code 6 gives 8. Any other code throws InvalidArgument.
        int elemSize = CvDepthToElemSize(depth);
        // Computed in long so the product cannot wrap around. For example, 640×480×3 channels at
        // depth 0 gives 921,600 bytes, while 20,000×20,000×1 channel at depth 6 gives
        // 3,200,000,000, which is beyond int.MaxValue.
        long totalBytes = (long)w * h * ch * elemSize;
        // The native buffer size and the array length are both int here, so anything above
        // int.MaxValue bytes is refused before any allocation.
        if (totalBytes <= 0 || totalBytes > int.MaxValue)
            throw new ProcessCoreException(nameof(GetImageDataCS),
                (int)ProcessCoreErrorCode.InvalidArgument, $"图像过大: {totalBytes} 字节，超过托管缓冲区支持范围");

        // The range check above guarantees this narrowing keeps the exact value.
        int bytes = (int)totalBytes;
        // Allocated at exactly the computed size. Channels are expected to be interleaved per
        // pixel, since no row padding is added.
        byte[] sourceData = new byte[bytes];

        // Pinning stops the GC from moving sourceData while native code writes into it through the
        // raw address.
        var handle = GCHandle.Alloc(sourceData, GCHandleType.Pinned);
        try
        {
            // The size passed equals the array length, so the native copy is bounded by this
            // allocation.
            ThrowIfFailed(GetImageData(imageName, handle.AddrOfPinnedObject(), bytes),
                nameof(GetImageData), $"name={imageName}, bufferSize={bytes}");
        }
        finally
        {
            // Freeing in finally unpins the array even when ThrowIfFailed throws, so a failed read
            // never leaves the array pinned.
            handle.Free();
        }

        // The caller now owns a plain managed copy, independent of the native image.
        return sourceData;
    }

    /// <summary>
    /// 阈值化：大于 <paramref name="thresholdValue"/> 的像素设为 255，否则设为 0。
    /// 与旧版 HDevelop 代码的行为保持一致。
    /// </summary>
    /// <param name="imageName">输入图像内存引用名。</param>
    /// <param name="outputName">输出图像内存引用名，不能与输入相同。</param>
    /// <param name="thresholdValue">阈值（0~255）。</param>
    public static void ThresholdImageCS(string imageName, string outputName,
                                        float thresholdValue)
    {
        // The result is written under outputName. Input name, output name and threshold all go
        // into the detail, so a failure message names the whole operation.
        ThrowIfFailed(ThresholdImage(imageName, outputName, thresholdValue),
            nameof(ThresholdImage), $"name={imageName}, output={outputName}, thresh={thresholdValue}");
    }

    /// <summary>
    /// 截断灰度：将 [<paramref name="minValue"/>, <paramref name="maxValue"/>] 外的像素裁剪到边界值，
    /// 区间内保持原值。与旧版 HDevelop 代码的行为一致。
    /// </summary>
    public static void TruncateImageCS(string imageName, string outputName,
                                       float minValue, float maxValue)
    {
        // minValue and maxValue are forwarded in the given order with no managed check that
        // minValue ≤ maxValue.
        ThrowIfFailed(TruncateImage(imageName, outputName, minValue, maxValue),
            nameof(TruncateImage), $"name={imageName}, output={outputName}, [{minValue}, {maxValue}]");
    }

    /// <summary>
    /// 将图像灰度值裁剪到 [<paramref name="minValue"/>, <paramref name="maxValue"/>] 范围后，
    /// 线性缩放到 0~255。用于归一化灰度值并扩展对比度。
    ///
    /// 适用场景：
    /// 模型轮廓提取后灰度值分布较窄（如 50~110），直接显示为黑图。
    /// 设置合理的 min/max（参考灰度直方图的均值±σ）后，缩放可生成清晰的 uint8 预览图。
    /// </summary>
    public static void ScaleImageRangeCS(string imageName, string outputName,
                                          float minValue, float maxValue)
    {
        // Same contract as TruncateImageCS, followed by a linear stretch. For example, with min 50
        // and max 110, a pixel of 80 sits halfway through the range and maps to about 127 on the 0
        // to 255 scale.
        ThrowIfFailed(ScaleImageRange(imageName, outputName, minValue, maxValue),
            nameof(ScaleImageRange), $"name={imageName}, output={outputName}, [{minValue}, {maxValue}]");
    }

    /// <summary>
    /// 数据类型转换。targetDepth 使用 CV depth flag：
    ///   5 → CV_32FC1  (float)
    ///   6 → CV_64FC1  (double)
    ///   0 → CV_8UC1   (uint8)
    ///   2 → CV_16UC1  (uint16)
    /// </summary>
    public static void ConvertImageTypeCS(string imageName, string outputName,
                                          int targetDepth)
    {
        // targetDepth is forwarded unchecked. Values other than the four listed are accepted or
        // rejected by the native side, and a rejection arrives as a nonzero code.
        ThrowIfFailed(ConvertImageType(imageName, outputName, targetDepth),
            nameof(ConvertImageType), $"name={imageName}, output={outputName}, depth={targetDepth}");
    }

    /// <summary>均值滤波。<paramref name="kernelSize"/> 必须为正奇数。</summary>
    public static void MeanFilterImageCS(string imageName, string outputName, int kernelSize)
    {
        // kernelSize is not validated here. An even or non-positive size reaches the native call,
        // and any rejection comes back through ThrowIfFailed.
        ThrowIfFailed(MeanFilterImage(imageName, outputName, kernelSize),
            nameof(MeanFilterImage), $"name={imageName}, output={outputName}, ksize={kernelSize}");
    }

    /// <summary>
    /// 高斯滤波，适合去高斯噪声。
    /// <paramref name="sigma"/> 为 0 时由 OpenCV 根据核尺寸自动计算。
    /// </summary>
    public static void GaussianFilterImageCS(string imageName, string outputName,
                                             int kernelSize, float sigma)
    {
        // kernelSize and sigma are forwarded as given, and both appear in the exception detail.
        ThrowIfFailed(GaussianFilterImage(imageName, outputName, kernelSize, sigma),
            nameof(GaussianFilterImage), $"name={imageName}, output={outputName}, ksize={kernelSize}, sigma={sigma}");
    }

    /// <summary>中值滤波，适合去椒盐噪声（比均值/高斯更耐异常值）。</summary>
    public static void MedianFilterImageCS(string imageName, string outputName, int kernelSize)
    {
        // Like the mean filter, this wrapper leaves kernel size validation to the native side.
        ThrowIfFailed(MedianFilterImage(imageName, outputName, kernelSize),
            nameof(MedianFilterImage), $"name={imageName}, output={outputName}, ksize={kernelSize}");
    }

    /// <summary>
    /// 双边滤波，保边去噪。计算量较大，大图耗时明显。
    /// <paramref name="sigmaColor"/>：颜色空间标准差；<paramref name="sigmaSpace"/>：坐标空间标准差。
    /// </summary>
    public static void BilateralFilterImageCS(string imageName, string outputName,
                                              int kernelSize, float sigmaColor, float sigmaSpace)
    {
        // All three parameters are forwarded without checks. The detail string is split across two
        // literals only for line length.
        ThrowIfFailed(BilateralFilterImage(imageName, outputName, kernelSize, sigmaColor, sigmaSpace),
            nameof(BilateralFilterImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, " +
            $"sigmaColor={sigmaColor}, sigmaSpace={sigmaSpace}");
    }

    /// <summary>
    /// Canny 边缘检测。输出白色前景（边缘）+ 黑色背景，CV_8UC1 单通道。
    /// <paramref name="threshold1"/>, <paramref name="threshold2"/> 为双阈值；
    /// 建议 threshold2 ≈ threshold1 × 3（2:1 或 3:1），或从直方图估算。
    /// </summary>
    public static void CannyEdgeDetectionCS(string imageName, string outputName,
                                           float threshold1, float threshold2)
    {
        // Thresholds are forwarded in the order given, and the output image is stored under
        // outputName.
        ThrowIfFailed(CannyEdgeDetection(imageName, outputName, threshold1, threshold2),
            nameof(CannyEdgeDetection),
            $"name={imageName}, output={outputName}, t1={threshold1}, t2={threshold2}");
    }

    /// <summary>
    /// 形态学腐蚀（侵蚀）。前景缩小，背景扩大。
    /// 适合去小噪点、分离粘连物体。
    /// </summary>
    public static void ErodeImageCS(string imageName, string outputName,
                                    int kernelSize, int kernelShape)
    {
        // kernelShape uses the same 0 rectangle, 1 ellipse, 2 cross numbering that the open and
        // close wrappers below document. The value is forwarded unchecked.
        ThrowIfFailed(ErodeImage(imageName, outputName, kernelSize, kernelShape),
            nameof(ErodeImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, shape={kernelShape}");
    }

    /// <summary>
    /// 形态学膨胀。前景扩大，背景缩小。
    /// 适合填充小孔/缺口、连接断裂区域。
    /// </summary>
    public static void DilateImageCS(string imageName, string outputName,
                                     int kernelSize, int kernelShape)
    {
        // Same argument set and forwarding as ErodeImageCS, producing the opposite morphological
        // effect.
        ThrowIfFailed(DilateImage(imageName, outputName, kernelSize, kernelShape),
            nameof(DilateImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, shape={kernelShape}");
    }

    /// <summary>
    /// 开运算（先腐蚀再膨胀）。去除背景中的小白点，保留大块前景。
    /// kernelShape=0 矩形 / 1 椭圆 / 2 十字形（推荐椭圆）。
    /// </summary>
    public static void OpenImageCS(string imageName, string outputName,
                                    int kernelSize, int kernelShape)
    {
        // Erosion followed by dilation happens inside one native call, so no intermediate image
        // name is created on this side.
        ThrowIfFailed(OpenImage(imageName, outputName, kernelSize, kernelShape),
            nameof(OpenImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, shape={kernelShape}");
    }

    /// <summary>
    /// 闭运算（先膨胀再腐蚀）。填充前景内部的小孔，保留原始轮廓。
    /// kernelShape=0 矩形 / 1 椭圆 / 2 十字形（推荐椭圆）。
    /// </summary>
    public static void CloseImageCS(string imageName, string outputName,
                                     int kernelSize, int kernelShape)
    {
        // Dilation followed by erosion also runs in a single native call, with the result under
        // outputName.
        ThrowIfFailed(CloseImage(imageName, outputName, kernelSize, kernelShape),
            nameof(CloseImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, shape={kernelShape}");
    }

    /// <summary>
    /// 形态学梯度（膨胀 − 腐蚀）。突出目标区域的边缘轮廓。
    /// kernelShape=0 矩形 / 1 椭圆 / 2 十字形（推荐椭圆）。
    /// </summary>
    public static void MorphologicalGradientImageCS(string imageName, string outputName,
                                                   int kernelSize, int kernelShape)
    {
        // The difference of the dilated and eroded images is formed natively, so the output name
        // holds only the final gradient.
        ThrowIfFailed(MorphologicalGradientImage(imageName, outputName, kernelSize, kernelShape),
            nameof(MorphologicalGradientImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, shape={kernelShape}");
    }

    /// <summary>
    /// 顶帽变换（原图 − 开运算）。提取背景上亮于周围的小细节。
    /// kernelShape=0 矩形 / 1 椭圆 / 2 十字形（推荐椭圆）。
    /// </summary>
    public static void TopHatImageCS(string imageName, string outputName,
                                      int kernelSize, int kernelShape)
    {
        // The opening and the subtraction both run natively, and only outputName receives the
        // result.
        ThrowIfFailed(TopHatImage(imageName, outputName, kernelSize, kernelShape),
            nameof(TopHatImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, shape={kernelShape}");
    }

    /// <summary>
    /// 黑帽变换（闭运算 − 原图）。在暗背景上提取暗黑色细节。
    /// kernelShape=0 矩形 / 1 椭圆 / 2 十字形（推荐椭圆）。
    /// </summary>
    public static void BlackHatImageCS(string imageName, string outputName,
                                        int kernelSize, int kernelShape)
    {
        // The closing and the subtraction run natively, giving the same single-output pattern as
        // TopHatImageCS.
        ThrowIfFailed(BlackHatImage(imageName, outputName, kernelSize, kernelShape),
            nameof(BlackHatImage),
            $"name={imageName}, output={outputName}, ksize={kernelSize}, shape={kernelShape}");
    }

    /// <summary>
    /// 轮廓查找并绘制到 BGR 图像上。
    /// mode: 0=EXTERNAL, 1=LIST, 2=CCOMP, 3=TREE；
    /// method: 0=NONE, 1=SIMPLE, 2=TC89_L1, 3=TC89_KCOS。
    /// 输出图像固定为 3 通道 uint8，在该图上以绿色绘制轮廓 + 蓝色外接圆。
    /// </summary>
    public static void FindContoursInImageCS(string imageName, string outputName,
                                              int mode, int method)
    {
        // mode and method are forwarded as plain ints using the numbering in the summary, and
        // values outside those lists are left to the native side.
        ThrowIfFailed(FindContoursInImage(imageName, outputName, mode, method),
            nameof(FindContoursInImage),
            $"name={imageName}, output={outputName}, mode={mode}, method={method}");
    }

    /// <summary>获取单像素灰度/通道值。坐标须在图像范围内。</summary>
    public static float GetImagePixelValueCS(string imageName, int x, int y)
    {
        // Initialized because it is passed by ref. Callers see the value only after a zero status,
        // since a failure throws first.
        float value = 0f;
        // Coordinates are forwarded without a managed bounds check; an out-of-range pixel surfaces
        // as a nonzero status.
        ThrowIfFailed(GetImagePixelValue(imageName, x, y, ref value),
            nameof(GetImagePixelValue), $"name={imageName}, ({x},{y})");
        return value;
    }

    /// <summary>
    /// 将 ShapeModel 匹配结果转换为 B->T 的 2D 仿射矩阵。
    /// 调用方保留训练源图像尺寸用于中心估计；历史模型文件没有该元信息时，训练中心估计为常数 0。
    /// </summary>
    public static AffineMatrix2D GetShapeMatchTransformCS(
        ShapeMatchResult match, int width, int height)
    {
        // width and height describe the training source image and feed the native center estimate.
        // The match goes in by readonly reference, and the matrix comes back through out.
        ThrowIfFailed(GetShapeMatchTransform(in match, width, height, out var matrix),
            nameof(GetShapeMatchTransform));
        return matrix;
    }
    /// <summary>
    /// 计算 2D 仿射矩阵的逆矩阵。输入输出均为 CAffineTransformation2D.Matrix2d。
    /// 不可逆矩阵返回参数错误。
    /// </summary>
    public static AffineMatrix2D InvertAffineTransform2DCS(AffineMatrix2D matrix)
    {
        // A non-invertible matrix yields a nonzero status, which ThrowIfFailed turns into
        // ProcessCoreException.
        ThrowIfFailed(InvertAffineTransform2D(in matrix, out var inverse),
            nameof(InvertAffineTransform2D));
        return inverse;
    }

    /// <summary>按 <paramref name="first"/> 后 <paramref name="second"/> 复合 2D 仿射矩阵。</summary>
    public static AffineMatrix2D ComposeAffineTransform2DCS(
        AffineMatrix2D first, AffineMatrix2D second)
    {
        // The argument order is passed through unchanged, so callers control which transform
        // applies first.
        ThrowIfFailed(
            ComposeAffineTransform2D(in first, in second, out var result),
            nameof(ComposeAffineTransform2D));
        return result;
    }

    /// <summary>将二维点按 CAffineTransformation2D.Matrix2d 变换。</summary>
    public static AffinePoint2D AffineTransPointCS(
        AffineMatrix2D matrix, AffinePoint2D point)
    {
        // One point per native call. For many points, AffineTransPointsCS makes a single call
        // instead.
        ThrowIfFailed(
            AffineTransPoint(in matrix, in point, out var result),
            nameof(AffineTransPoint));
        return result;
    }

    /// <summary>批量 2D 点变换。</summary>
    public static AffinePoint2D[] AffineTransPointsCS(
        AffineMatrix2D matrix, AffinePoint2D[] points)
    {
        // A null array throws before anything is allocated. An empty array still reaches the
        // native call, with a count of 0.
        ArgumentNullException.ThrowIfNull(points);
        // One result slot per input point, so capacity always equals count, and the native side
        // never needs more room than this.
        var results = new AffinePoint2D[points.Length];
        ThrowIfFailed(
            AffineTransPoints(in matrix, points, points.Length, results, results.Length),
            nameof(AffineTransPoints));
        // The results keep the input order, one transformed point per index.
        return results;
    }

    /// <summary>
    /// 用 ProcessCore 内置插值器仿射变换单通道 8 位图像。输出内存由调用方拥有。
    /// </summary>
    public static ShapeImageArray AffineTransImageCS(
        ShapeImageArray image,
        AffineMatrix2D matrix,
        int width,
        int height,
        AffineInterpolation interpolation = AffineInterpolation.Linear,
        byte borderValue = 0)
    {
        // A null source throws here, before any output is allocated.
        ArgumentNullException.ThrowIfNull(image);
        // Each output side must be between 1 and 32766. The largest accepted area, 32766×32766 =
        // 1,073,610,756, still fits in int, so the checked multiply below never overflows once
        // this test passes.
        if (width <= 0 || height <= 0 || width >= 32767 || height >= 32767)
            throw new ArgumentOutOfRangeException(nameof(width), "Output dimensions must be in [1,32766].");
        // A fresh managed output buffer that the caller owns. The native side writes the
        // transformed pixels into it through the pinned destination view.
        var output = new ShapeImageArray(new byte[checked(width * height)], width, height);
        // using var keeps both pins until the method returns, which is after AffineTransImage has
        // finished. Disposal runs in reverse order: destination first, then source.
        using var src = new PinnedShapeImage(image);
        using var dst = new PinnedShapeImage(output);
        // Passing the views with in hands the native side pointers to the structs held in the
        // pinning objects, not copies.
        ThrowIfFailed(AffineTransImage(
            in src.View, in matrix, in dst.View, (int)interpolation, borderValue),
            nameof(AffineTransImage));
        // Returned after the pins are released. The array remains usable because it is ordinary
        // managed memory.
        return output;
    }

    /// <summary>
    /// 从单通道内存图像创建 ShapeModel；不写磁盘、不调用 ReadImage。
    /// 支持 8-bit/16-bit 灰度和 32-bit HALCON 梯度图；mask 
    /// 不为 null 时只训练 mask 像素值为 1 的区域。
    /// </summary>
    public static void CreateShapeModelFromArrayCS(
        ShapeImageArray image,
        string modelName,
        ShapeModelCreateOptions options,
        ShapeImageArray? mask = null)
    {
        // A null image throws immediately. The model name and options are forwarded without
        // checks.
        ArgumentNullException.ThrowIfNull(image);
        // A mask, when given, must have the same width and height as the image. For example, a
        // 200×100 image with a 200×101 mask is rejected before anything is pinned.
        if (mask is not null && (mask.Width != image.Width || mask.Height != image.Height))
            throw new ArgumentException("Mask dimensions must match the cropped image.", nameof(mask));
        using var img = new PinnedShapeImage(image);
        // using var accepts null, so with no mask there is nothing to pin or dispose.
        using var msk = mask is null ? null : new PinnedShapeImage(mask);
        // The overload chosen decides whether the native side receives a null pointer (0) or a
        // pointer to the mask's view. Both reach the same native function.
        int result = msk is null
            ? CreateShapeModelFromArray(in img.View, modelName, in options, 0)
            : CreateShapeModelFromArrayWithMask(in img.View, modelName, in options, in msk.View);
        // Both paths report under the native function name, since they share a single entry point.
        ThrowIfFailed(result, nameof(CreateShapeModelFromArray), $"model={modelName}");
    }

    /// <summary>
    /// 拷贝当前训练模型的 NCC 粗层和最高金字塔层轮廓。
    /// 点坐标是 ProcessCore 训练源图像的像素左上角坐标。
    /// </summary>
    public static ShapeModelContour GetShapeModelContourCS(string modelName)
    {
        // Sizing call: null buffers with zero capacities ask only for info. Its counts size the
        // arrays below, and a nonzero status here throws at once.
        int result = GetShapeModelContour(
            modelName, null, 0, null, 0, out var info);
        // The model must already exist under modelName for this first call to return zero.
        ThrowIfFailed(result, nameof(GetShapeModelContour), $"model={modelName}");

        // 防止调用之间模型被替换时点数突然增加。
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Sized from the latest info, which every retry refreshes.
            var coarse = new ShapeContourPoint[info.CoarseCount];
            var fine = new ShapeContourPoint[info.FineCount];
            // This call overwrites info, so afterwards the counts describe what the native side
            // currently holds, not what was allocated.
            result = GetShapeModelContour(
                modelName, coarse, coarse.Length, fine, fine.Length, out info);

            // Retry only when the buffers proved too small and attempts remain. On the third
            // attempt (attempt == 2), or with any other status, the result is final. Example: the
            // sizing call reports 120 coarse points, the model is replaced, the call returns
            // BufferTooSmall with 150, and the next attempt allocates 150 and succeeds.
            if (result != (int)ProcessCoreErrorCode.BufferTooSmall || attempt == 2)
            {
                // A BufferTooSmall on the final attempt, or any other failure, is thrown here.
                ThrowIfFailed(result, nameof(GetShapeModelContour), $"model={modelName}");
                // Resizes each array to the count reported by the successful call, so callers get
                // exactly as many points as were returned.
                if (coarse.Length != info.CoarseCount)
                    Array.Resize(ref coarse, info.CoarseCount);
                if (fine.Length != info.FineCount)
                    Array.Resize(ref fine, info.FineCount);
                // The dimensions come from the same info as the counts, so the size and the points
                // describe the same model snapshot.
                return new ShapeModelContour(info.Width, info.Height, coarse, fine);
            }
        }

        // Every pass of the loop returns or throws by the time attempt reaches 2. Control can
        // arrive here only if the loop bounds or the retry condition change.
        throw new InvalidOperationException("Unreachable contour retrieval state.");
    }

    /// <summary>
    /// 将训练好的 NCC ShapeModel 写出为 ProcessCore 自有协议的 .pcsm 文件。
    /// 这不是 HALCON FDM，且要求实时匹配时使用当前程序保存的模型。
    /// </summary>
    public static void WriteShapeModelCS(string modelName, string outputPath)
    {
        // Writes the model stored under modelName; both the name and the path appear in the
        // failure detail.
        ThrowIfFailed(WriteShapeModel(modelName, outputPath),
            nameof(WriteShapeModel), $"model={modelName}, path={outputPath}");
    }

    /// <summary>从单通道内存图像运行 ShapeModel 匹配，无任何磁盘回退。</summary>
    public static ShapeMatchResult[] FindShapeModelsFromArrayCS(
        ShapeImageArray image, string modelName, ShapeMatchOptions options)
    {
        // PinnedShapeImage throws ArgumentNullException for a null image, which stands in for the
        // explicit null check other methods make. The pin lasts across both native calls below.
        using var img = new PinnedShapeImage(image);
        // The initial capacity is MaxTargets capped at 64, or 64 when MaxTargets is zero or
        // negative. For example, MaxTargets 5 gives 5 slots and MaxTargets 200 gives 64.
        var buffer = new ShapeMatchResult[options.MaxTargets > 0
            ? Math.Min(options.MaxTargets, 64) : 64];
        int code = FindShapeModelsFromArray(
            in img.View, modelName, in options, buffer, buffer.Length, out int count);
        // The buffer grows only when the native side reports BufferTooSmall together with a count
        // larger than the buffer. For example, with 64 slots and a count of 90, a 90-slot buffer
        // is allocated and the search runs again.
        if (code == (int)ProcessCoreErrorCode.BufferTooSmall && count > buffer.Length)
        {
            buffer = new ShapeMatchResult[count];
            // The second run searches the whole image again rather than resuming, and it
            // overwrites count with its own result.
            code = FindShapeModelsFromArray(
                in img.View, modelName, in options, buffer, buffer.Length, out count);
        }
        // Any remaining failure, including a second BufferTooSmall, throws. The count in the
        // detail shows how many matches the last call reported.
        ThrowIfFailed(code, nameof(FindShapeModelsFromArray), $"model={modelName}, count={count}");
        // With no matches, a shared empty array is returned instead of the sized buffer.
        if (count == 0) return Array.Empty<ShapeMatchResult>();
        // Shrinks the buffer to the reported count. For example, MaxTargets 10 with 3 matches
        // returns an array of 3.
        if (count != buffer.Length) Array.Resize(ref buffer, count);
        return buffer;
    }

    /// <summary>从文件读取 ShapeModel（写入字典，名称可自定义，对话流程与从内存创建一致）</summary>
    public static void ReadShapeModelCS(string inputPath, string modelName)
    {
        // After this returns, modelName can be passed to FindShapeModelsFromArrayCS,
        // GetShapeModelContourCS or WriteShapeModelCS.
        ThrowIfFailed(ReadShapeModel(inputPath, modelName),
            nameof(ReadShapeModel), $"inputPath={inputPath}, model={modelName}");
    }

    // ==================== HALCON-like 3D模型 API ====================

    /// <summary>
    /// 从深度图（CV_32FC1）创建3D点云模型。
    /// </summary>
    /// <param name="imageName">已加载的深度图内存引用名。</param>
    /// <param name="modelName">输出模型名。</param>
    /// <param name="context">投影参数上下文，必须设置 resolution 和 background。</param>
    public static void CreateObject3DModelFromDepthMapCS(
        string imageName, string modelName, PointCloudContext context)
    {
        // imageName must name a depth image already held natively, for example one read with
        // ReadImageCS. context is forwarded as it is.
        ThrowIfFailed(
            CreateObject3DModelFromDepthMap(imageName, modelName, context),
            nameof(CreateObject3DModelFromDepthMap),
            $"image={imageName}, model={modelName}");
    }

    /// <summary>
    /// 从内存中的深度图数据创建3D点云模型。
    /// </summary>
    /// <param name="depthMapData">深度图数据（float数组，CV_32FC1格式）。</param>
    /// <param name="width">深度图宽度。</param>
    /// <param name="height">深度图高度。</param>
    /// <param name="modelName">输出模型名。</param>
    /// <param name="context">投影参数上下文。</param>
    public static void CreateObject3DModelFromDepthMapCS(
        float[] depthMapData, int width, int height,
        string modelName, PointCloudContext context)
    {
        // The array overload checks its input before pinning, because a short array would let the
        // native side read past its end.
        if (depthMapData == null) throw new ArgumentNullException(nameof(depthMapData));
        // The array must hold at least width×height floats: 640×480 needs 307,200. Longer arrays
        // pass this check.
        if (depthMapData.Length < width * height)
            throw new ArgumentException(
                $"depthMapData 长度不足，需要 {width * height}，实际 {depthMapData.Length}",
                nameof(depthMapData));

        // Pinned so the native side can read through a raw pointer without the array moving during
        // the call.
        GCHandle handle = GCHandle.Alloc(depthMapData, GCHandleType.Pinned);
        try
        {
            // The pixel data leaves no named native image behind; only modelName is created.
            ThrowIfFailed(
                CreateObject3DModelFromDepthMapData(
                    handle.AddrOfPinnedObject(), width, height,
                    modelName, context),
                nameof(CreateObject3DModelFromDepthMapData),
                $"model={modelName}, {width}x{height}");
        }
        finally
        {
            // Unpinned in finally, whether the native call succeeded or threw.
            handle.Free();
        }
    }

    /// <summary>
    /// 从内存中的点云数据创建3D点云模型。
    /// </summary>
    /// <param name="pointCloudData">点云数据（float数组，XYZ连续存储，长度为 numPoints*3）。</param>
    /// <param name="numPoints">点数量。</param>
    /// <param name="modelName">输出模型名。</param>
    public static void CreateObject3DModelFromPointCloudCS(
        float[] pointCloudData, int numPoints, string modelName)
    {
        // A null array throws before pinning is attempted.
        if (pointCloudData == null)
            throw new ArgumentNullException(nameof(pointCloudData));
        // XYZ values are interleaved per point, so numPoints points need numPoints×3 floats. For
        // example, 1,000 points need 3,000.
        if (pointCloudData.Length < numPoints * 3)
            throw new ArgumentException(
                $"pointCloudData 长度不足，需要 {numPoints * 3}，实际 {pointCloudData.Length}",
                nameof(pointCloudData));

        // Pinned for the same reason as the depth-map overload: the native side reads the data
        // through a raw pointer.
        GCHandle handle = GCHandle.Alloc(pointCloudData, GCHandleType.Pinned);
        try
        {
            // Only numPoints points are passed to the native side, so any extra floats in a longer
            // array are left out of that count.
            ThrowIfFailed(
                CreateObject3DModelFromPointCloudData(
                    handle.AddrOfPinnedObject(), numPoints, modelName),
                nameof(CreateObject3DModelFromPointCloudData),
                $"model={modelName}, points={numPoints}");
        }
        finally
        {
            // Unpinned in finally, whether the call succeeded or threw.
            handle.Free();
        }
    }

    /// <summary>
    /// 按 XY 多边形裁剪 3D 模型点云（与 HALCON <c>reduce_object_model_3d_by_view</c> 语义相近）。
    /// 点云中的 X/Y 须与裁剪坐标系一致（例如与深度图中心化后一致）。
    /// </summary>
    public static void ClipObject3DModelWithRegionCS(
        string modelName,
        float[] xPos,
        float[] yPos,
        int numPoints,
        string outputModelName)
    {
        // The two arrays hold matching polygon vertex coordinates by index, so each must be
        // non-null.
        if (xPos == null) throw new ArgumentNullException(nameof(xPos));
        if (yPos == null) throw new ArgumentNullException(nameof(yPos));
        // Each array must cover numPoints entries. For example, a four-vertex rectangle needs at
        // least 4 values in xPos and 4 in yPos.
        if (xPos.Length < numPoints)
            throw new ArgumentException(
                $"xPos 长度不足，需要 {numPoints}，实际 {xPos.Length}", nameof(xPos));
        if (yPos.Length < numPoints)
            throw new ArgumentException(
                $"yPos 长度不足，需要 {numPoints}，实际 {yPos.Length}", nameof(yPos));

        // The float[] arguments are blittable, so the runtime pins them for the duration of the
        // call and no GCHandle is needed here, unlike the raw-pointer methods.
        ThrowIfFailed(
            ClipObject3DModelWithRegion(
                modelName, xPos, yPos, numPoints, outputModelName),
            nameof(ClipObject3DModelWithRegion),
            $"model={modelName}, output={outputModelName}, points={numPoints}");
    }

    /// <summary>
    /// 用RANSAC鲁棒拟合平面（最佳实践，默认方法）。
    /// 使用 Open3D 的 RANSACRegression 对点云拟合平面，抗离群点。
    /// <para>
    /// 与 HALCON HDevelop 示例 <c>fit_surface_first.hdev</c> 的关键的区别：后者使用
    /// <c>fit_surface_model(..., 'fitting', 'least_squares')</c>、
    /// <c>'polynomial', 1</c>、<c>'neighborhood', 0</c>，且示例中的 3D 对象已被
    /// <c>clip_part = [124, 312]</c> 裁剪（见 <c>threshold(DepthImage, Region, 124, 312)</c>
    /// 与 <c>select_points_object_model(..., min_z=124, max_z=312, ...)</c>）。
    /// 故其系数与本实现在「相同输入」上可比；示例中系数与别处文档可能为相反符号/重标定，而几何等价。
    /// 在管线中，点云读入时的采样/参考面设定可与该裁剪不同，数值可能与手写 Python 的
    /// PCA 小偏差一致，属预期。
    /// </para>
    /// </summary>
    /// <param name="modelName">3D点云模型内存引用名。</param>
    /// <param name="outputName">平面点云输出模型内存引用名（空=覆盖输入）。</param>
    /// <param name="distanceThreshold">内点距离阈值（米），推荐 0.005~0.03。</param>
    /// <param name="ransacN">每次迭代采样点数，通常为3（拟合平面）。</param>
    /// <param name="maxIterations">最大迭代次数，推荐 100~1000。</param>
    /// <returns>
    /// 平面系数 [a, b, c, d]，平面方程: a·x + b·y + c·z + d = 0。
    /// 失败时抛出 <see cref="ProcessCoreException"/>。
    /// </returns>
    public static double[] FitPlaneToObject3DModelCS(
        string modelName,
        string outputName,
        float distanceThreshold = 0.01f,
        int ransacN = 3,
        int maxIterations = 1000)
    {
        // The native side writes a, b, c and d into this 4-element array, and the array is
        // returned only after a zero status.
        double[] plane = new double[4];
        // distanceThreshold, ransacN and maxIterations are forwarded without range checks. The
        // defaults 0.01, 3 and 1000 apply when callers omit them.
        ThrowIfFailed(
            FitPlaneToObject3DModelRansac(
                modelName, outputName,
                distanceThreshold, ransacN, plane, maxIterations),
            nameof(FitPlaneToObject3DModelRansac),
            $"model={modelName}, output={outputName}");
        // The coefficients keep the a·x + b·y + c·z + d = 0 layout, so they can go straight to
        // CreatePlaneModelFromCoefficientsCS.
        return plane;
    }

    /// <summary>
    /// 用最小二乘拟合平面（快速但对离群点敏感）。
    /// <para>
    /// 数值上接近 <c>fit_surface_model(..., 'least_squares', 1, 0)</c> 的<strong>平面初值</strong>
    /// （<c>fit_surface_first.hdev</c> 第 260 行），但需与匹配名 <c>fit_surface_model_1.sfm</c>
    /// 的总流程区分：后者在样本上为 2<sup>3</sup> 次 B 样条基础上的样条曲面模型、
    /// 且在上游经 <c>clip_part</c> 等处理。
    /// </para>
    /// </summary>
    public static double[] FitPlaneToObject3DModelLeastSquaresCS(string modelName)
    {
        // Uses the same four-coefficient layout as the RANSAC variant, so results from either fit
        // can feed CreatePlaneModelFromCoefficientsCS.
        double[] plane = new double[4];
        ThrowIfFailed(
            FitPlaneToObject3DModelLeastSquares(modelName, plane),
            nameof(FitPlaneToObject3DModelLeastSquares),
            $"model={modelName}");
        // Unlike the RANSAC wrapper, no output model name is taken, so only the coefficients come
        // back.
        return plane;
    }

    /// <summary>
    /// 用已计算的平面系数创建平面点云模型，顶点均匀采样覆盖包围盒范围。
    /// 平面法向优先对齐到 <c>+Z</c>（preferredNormal = [0, 0, 1]）；
    /// 用于平面坐标 <c>=0</c> 在二维图像里取向。
    /// </summary>
    /// <param name="planeCoefficients">平面系数 [a, b, c, d]，平面方程 <c>a·x + b·y + c·z + d = 0</c>。通常从 <see cref="FitPlaneToObject3DModelCS"/> 获取。</param>
    /// <param name="outputName">平面模型输出内存引用名。</param>
    /// <param name="bounds">采样范围 [xMin, yMin, xMax, yMax]，单位：米。基于裁切后或未裁切的点云均可。</param>
    public static void CreatePlaneModelFromCoefficientsCS(
        double[] planeCoefficients, string outputName, float[] bounds)
    {
        // The coefficients must be non-null and at least four long. Longer arrays pass the check
        // and are forwarded whole.
        if (planeCoefficients == null)
            throw new ArgumentNullException(nameof(planeCoefficients));
        if (planeCoefficients.Length < 4)
            throw new ArgumentException(
                $"planeCoefficients 长度至少为 4，实际 {planeCoefficients.Length}", nameof(planeCoefficients));
        // bounds follows the same rule: four values in the order xMin, yMin, xMax, yMax, with
        // extra elements allowed.
        if (bounds == null)
            throw new ArgumentNullException(nameof(bounds));
        if (bounds.Length < 4)
            throw new ArgumentException(
                $"bounds 长度至少为 4，实际 {bounds.Length}", nameof(bounds));

        // The preferred normal is fixed to +Z by a collection expression that builds a new
        // float[3] on each call. Callers cannot choose a different normal through this wrapper.
        ThrowIfFailed(
            CreatePlaneModelFromCoefficients(planeCoefficients, outputName, bounds, [0f, 0f, 1f]),
            nameof(CreatePlaneModelFromCoefficients),
            $"output={outputName}");
    }

    /// <summary>
    /// 从平面 PCD 对应的 ProcessCore 坐标系创建目标平面坐标的 <see cref="HomMat3DSize"/> 个 float 的齐次矩阵.
    /// 旋转列是平面法向和包围盒确定的平面内轴，平移列是原点；与 <see cref="CreateHomMat3DCS"/>
    /// 的负旋转转置存储协议一致。
    /// </summary>
    public static float[] PlaneToHomMat3DCS(string planeModelName)
    {
        // A null name is refused here, before the native call.
        if (planeModelName == null) throw new ArgumentNullException(nameof(planeModelName));
        // Sized to HomMat3DSize, the same length that CreateHomMat3DCS and InvertHomMat3DCS
        // produce. The result can therefore go straight into TransformObject3DModelCS or
        // InvertHomMat3DCS.
        float[] homMat3D = new float[HomMat3DSize];
        ThrowIfFailed(PlaneToHomMat3D(planeModelName, homMat3D),
            nameof(PlaneToHomMat3D));
        return homMat3D;
    }

    /// <summary>
    /// 由旋转矩阵和平移向量创建齐次变换矩阵。
    /// </summary>
    /// <param name="rotationMatrix">正交旋转矩阵（HOM_ROT_AXIS_ANGLE 时为 float[9] 列主序，欧拉角时为 float[3]）。</param>
    /// <param name="translationVector">平移向量（float[3]）。</param>
    /// <param name="rotationFlag">旋转格式标识：同名常量 HOM_ROT_AXIS_ANGLE、HOM_ROT_EULER_XYZ、HOM_ROT_EULER_ZYX。</param>
    /// <returns>齐次矩阵（float[<see cref="HomMat3DSize"/>]）。失败时抛出 <see cref="ProcessCoreException"/>。</returns>
    public static float[] CreateHomMat3DCS(
        float[] rotationMatrix, float[] translationVector, int rotationFlag = HOM_ROT_AXIS_ANGLE)
    {
        if (rotationMatrix == null) throw new ArgumentNullException(nameof(rotationMatrix));
        // The meaning and length the native side reads depend on rotationFlag: a 3×3 matrix needs
        // 9 values, Euler angles 3.
        int rotationLength = rotationFlag == HOM_ROT_AXIS_ANGLE ? 9 : 3;
        // Any flag other than HOM_ROT_AXIS_ANGLE counts as Euler angles here. Flag 0 needs 9
        // values, while flag 1, flag 2 or any other value needs 3.
        if (rotationMatrix.Length < rotationLength)
            throw new ArgumentException(
                $"rotationMatrix 长度至少为 {rotationLength}，实际 {rotationMatrix.Length}", nameof(rotationMatrix));
        // The translation always needs three components, whatever the rotation flag.
        if (translationVector == null) throw new ArgumentNullException(nameof(translationVector));
        if (translationVector.Length < 3)
            throw new ArgumentException(
                $"translationVector 长度至少为 3，实际 {translationVector.Length}", nameof(translationVector));
        // A fresh output array of HomMat3DSize floats that the native side fills.
        float[] homMat3D = new float[HomMat3DSize];
        ThrowIfFailed(
            CreateHomMat3D(rotationMatrix, translationVector, homMat3D, rotationFlag),
            nameof(CreateHomMat3D));
        return homMat3D;
    }

    /// <summary>
    /// 求齐次矩阵的逆矩阵。
    /// </summary>
    /// <param name="homMat3D">原始齐次矩阵（7 个 float）。</param>
    /// <returns>逆矩阵（float[<see cref="HomMat3DSize"/>]）。</returns>
    public static float[] InvertHomMat3DCS(float[] homMat3D)
    {
        // The input must hold at least HomMat3DSize floats, and longer arrays pass the check.
        if (homMat3D == null) throw new ArgumentNullException(nameof(homMat3D));
        if (homMat3D.Length < HomMat3DSize)
            throw new ArgumentException(
                $"homMat3D 长度至少为 {HomMat3DSize}，实际 {homMat3D.Length}", nameof(homMat3D));
        // A separate output array leaves the input untouched, so the original and its inverse can
        // both be kept.
        float[] invertedHomMat3D = new float[HomMat3DSize];
        ThrowIfFailed(InvertHomMat3D(homMat3D, invertedHomMat3D),
            nameof(InvertHomMat3D));
        return invertedHomMat3D;
    }

    /// <summary>
    /// 将 3D 齐次矩阵应用到已加载的 3D 点云模型上。点座标执行 R·p + t 变换；法向、协方差和模型序列也随连接一致更新。
    /// </summary>
    /// <param name="modelName">输入模型名。</param>
    /// <param name="homMat3D">齐次变换矩阵（7 个 float）。</param>
    /// <param name="outputModelName">输出模型名。</param>
    public static void TransformObject3DModelCS(
        string modelName, float[] homMat3D, string outputModelName)
    {
        // Validated like InvertHomMat3DCS. The model names are forwarded as given, so
        // outputModelName may differ from modelName to keep the original.
        if (homMat3D == null) throw new ArgumentNullException(nameof(homMat3D));
        if (homMat3D.Length < HomMat3DSize)
            throw new ArgumentException(
                $"homMat3D 长度至少为 {HomMat3DSize}，实际 {homMat3D.Length}", nameof(homMat3D));
        ThrowIfFailed(
            TransformObject3DModel(modelName, homMat3D, outputModelName),
            nameof(TransformObject3DModel),
            $"model={modelName}, output={outputModelName}");
    }

    /// <summary>
    /// 获取 3D 模型的点数。
    /// </summary>
    public static int Get3DModelPointCountCS(string modelName)
    {
        // Initialized because it is passed by ref. Callers see it only after a zero status.
        int count = 0;
        ThrowIfFailed(Get3DModelPointCount(modelName, ref count),
            nameof(Get3DModelPointCount), $"model={modelName}");
        return count;
    }

    /// <summary>
    /// 三角化：带拓扑信息的方式（按传感器网格3×3邻域填充三角形，无裂缝，性能好）。
    /// 与旧的 KDTree 方法不同：此方法利用数据网格拓扑直接构建三角形以3份索引,
    /// 零几何判断，O(n)时间复杂度。适用于深度图创建的有序点云。
    ///
    /// <para><b>目的</b>：为加载到内存中的 3D 模型赋予三角形拓扑。三角化后即挂载到模型
    /// （三角化、索引、参考顺序等），显示时必须通过 <see cref="DisplayPointCloudCS"/>
    /// 传入已三角化的模型，<em>不是</em>仅画点。</para>
    ///
    /// <para><b>不可或缺的参数是 stride 模式</b>：<c>stride=1</c> 使用最高分辨率的每个规律像素；
    /// <c>stride=2</c> 描述实际数据网格的稀疏采样等用法。判定步长因 1 或 2
    /// 传入时无须与实际网格宽度紧密匹配，有必要在不同网格之间适当处理。</para>
    /// </summary>
    /// <param name="modelName">输入的点云模型（须已通过 ReadObject3DModelFromFileCS / CreateObject3DModelFromDepthMapCS 加载）。</param>
    /// <param name="width">与生成该模型的深度图的宽度一致。有必要与数据网格的实际拓扑匹配。</param>
    /// <param name="height">与生成该模型的深度图的高度一致。有必要与数据网格的实际拓扑匹配。</param>
    /// <param name="outputModelName">
    /// 输出三角化模型名；可与输入相同以直接覆盖。
    /// 返回的句柄在挂载后即可供后续显示与清理链使用。
    /// </param>
    /// <param name="stride">
    /// 采样步长，将深度图缩减采样一倍（如 640×480→320×240）以获得更高效率。
    /// 通常与深度图的传感器视图一致。
    /// </param>
    public static void TriangulateObject3DModelWithGridCS(
        string modelName, int width, int height,
        string outputModelName, int stride = 1)
    {
        // No managed checks are made. width, height and stride go straight to the native side,
        // which has to match them to the grid the model came from.
        ThrowIfFailed(
            TriangulateObject3DModelWithGrid(modelName, width, height, outputModelName, stride),
            nameof(TriangulateObject3DModelWithGrid),
            $"model={modelName}, {width}x{height}, stride={stride}, output={outputModelName}");
    }

    /// <summary>
    /// 将 3D 模型点云投影到平面坐标系（与 HALCON Rectify 思路一致）。
    /// 参考系是由 <paramref name="planeModelName"/> 的质心和外接圆平面投影得到
    /// ( <c>CreatePlaneModelFromCoefficients</c> 的包围盒, 面内 X' Y' 与该平面的轴)。
    /// 将每个点映射到参考系的面内分量并落到像素中心；点投到正 Z 时记为无效。
    /// </summary>
    /// <param name="modelName">输入 3D 模型（须为三角化后的)。</param>
    /// <param name="planeModelName">由 <c>CreatePlaneModelFromCoefficients</c> 生成的平面模型。 </param>
    /// <param name="outputDepthImageName">输出图像：重投影深度(米)，CV_32FC1; 空=不输出。</param>
    /// <param name="outputXMapName">可选输出：X'(米)浮点图像。 </param>
    /// <param name="outputYMapName">可选输出：Y'(米)浮点图像。 </param>
    /// <param name="invalid">孔洞/不可见像素填充值; NaN = 填 -0.01f。</param>
    public static void ProjectObject3DModelToPlaneCS(
         string modelName,
        string planeModelName,
        string outputDepthImageName,
        string? outputXMapName = null,
        string? outputYMapName = null,
        float invalid = float.NaN)
    {
        // Null map names are marshaled as null pointers. The parameter docs treat that as not
        // producing those maps, and a NaN invalid value is also forwarded as it is.
        ThrowIfFailed(
            ProjectObject3DModelToPlane(
                modelName, planeModelName, outputDepthImageName,
                outputXMapName, outputYMapName, invalid),
            nameof(ProjectObject3DModelToPlane),
            $"model={modelName}, plane={planeModelName}, output={outputDepthImageName}");
    }

    /// <summary>
    /// 与 <see cref="ProjectObject3DModelToPlaneCS"/> 相同管线，但用「射线×平面」/ Moller-Trumbore
    /// 投影，并对 x_2d/y_2d 双线性取值。**与 HALCON 为相互独立的实现，仅旨在更优的精度，禁止逐像素核对。**
    /// </summary>
    /// <returns>(xOrigin, yOrigin)：投影输出图像的原点坐标。</returns>
    public static (double xOrigin, double yOrigin) ProjectObject3DModelToPlaneWithRayCS(
        string modelName,
        string planeModelName,
        string outputDepthImageName,
        float xStep = 1f,
        float yStep = 1f,
        float invalid = float.NaN)
    {
        // The image origin comes back through two out doubles and is returned as a tuple only
        // after a zero status.
        ThrowIfFailed(
            ProjectObject3DModelToPlaneWithRay(
                modelName, planeModelName, outputDepthImageName,
                out var xOrigin, out var yOrigin, xStep, yStep, invalid),
            nameof(ProjectObject3DModelToPlaneWithRay),
            $"model={modelName}, plane={planeModelName}, output={outputDepthImageName}");
        // The origin pairs with xStep and yStep to place output pixels in plane coordinates.
        return (xOrigin, yOrigin);
    }

    /// <summary>
    /// 将 3D 模型输出到文件（.pcd / .ply）。
    /// </summary>
    /// <param name="modelName">输入模型名。</param>
    /// <param name="outputPath">
    /// 输出文件路径。
    /// </param>
    public static void WriteObject3DModelToFileCS(string modelName, string outputPath)
    {
        // Writes the model stored under modelName to outputPath; the path's extension is expected
        // to be .pcd or .ply.
        ThrowIfFailed(
            WriteObject3DModelToFile(modelName, outputPath),
            nameof(WriteObject3DModelToFile),
            $"model={modelName}, path={outputPath}");
    }

    /// <summary>
    /// 从 .pcd 或 .ply 文件读取点云模型到内存。
    /// 这也是 HALCON-like `read_object_model_3d` 所具备的点云读/写管线。
    /// </summary>
    public static void ReadObject3DModelFromFileCS(string inputPath, string modelName)
    {
        // After this returns, modelName can be used with every 3D call in this class.
        ThrowIfFailed(
            ReadObject3DModelFromFile(inputPath, modelName),
            nameof(ReadObject3DModelFromFile),
            $"inputPath={inputPath}, model={modelName}");
    }

    /// <summary>
    /// 按 Z 轴范围筛选 3D 模型点。
    /// </summary>
    /// <param name="mode">选择模式："and" / "or" / "nand" / "nor"（同 HALCON select_points_object_model_3d）。</param>
    public static void SelectObject3DModelPointsCS(
        string modelName, string mode, float min, float max, string outputModelName)
    {
        // mode is passed as a string and is not checked against the four names listed. min and max
        // are forwarded in the given order.
        ThrowIfFailed(
            SelectObject3DModelPoints(modelName, mode, min, max, outputModelName),
            nameof(SelectObject3DModelPoints),
            $"model={modelName}, mode={mode}, [{min}, {max}], output={outputModelName}");
    }

    /// <summary>
    /// 获取 3D 模型的 XYZ 坐标数组。C++ 先返回点数，再填充 XYZ 数据。
    /// </summary>
    /// <param name="modelName">3D 模型内存引用名。</param>
    /// <returns>XYZ 坐标数组（长度为 pointCount*3）。</returns>
    public static float[] Get3DModelPointsCS(string modelName)
    {
        // First half of a two-phase read: passing a null pointer (0) asks the native side only to
        // report pointCount.
        int pointCount = 0;
        int ret = Get3DModelPoints(modelName, 0, ref pointCount);
        if (ret != 0)
            ThrowIfFailed(ret, nameof(Get3DModelPoints), $"model={modelName}");
        // An empty model returns a shared empty array and skips the second call.
        if (pointCount == 0)
            return Array.Empty<float>();

        // Three floats per point. For example, 2,000 points allocate 6,000 floats.
        float[] xyz = new float[pointCount * 3];
        // Pinned so the second native call can write through the raw address without the array
        // moving.
        GCHandle handle = GCHandle.Alloc(xyz, GCHandleType.Pinned);
        try
        {
            // pointCount goes in again by ref and may be updated by this call. The array keeps the
            // size that the first call determined.
            ret = Get3DModelPoints(modelName, handle.AddrOfPinnedObject(), ref pointCount);
            ThrowIfFailed(ret, nameof(Get3DModelPoints),
                $"model={modelName}, count={pointCount}");
        }
        finally
        {
            // Unpinned in finally, so a failed fill never leaves the array pinned.
            handle.Free();
        }

        return xyz;
    }

    /// <summary>
    /// 获取 3D 模型的 XYZ 坐标数组（零拷贝版：使用调用者提供的缓冲区）。
    /// </summary>
    /// <param name="modelName">3D 模型内存引用名。</param>
    /// <param name="xyzBuffer">预分配的 float 数组缓冲区。</param>
    /// <param name="pointCount">输入期望点数；输出写入 xyzBuffer 的实际点数。</param>
    public static void Get3DModelPointsCS(string modelName, float[] xyzBuffer, ref int pointCount)
    {
        // Throws ArgumentNullException for a null buffer; the assignment exists only to perform
        // that check.
        xyzBuffer = xyzBuffer ?? throw new ArgumentNullException(nameof(xyzBuffer));
        // On entry, pointCount is the caller's expected count. For example, 500 points require at
        // least 1,500 floats.
        int neededSize = pointCount * 3;
        if (xyzBuffer.Length < neededSize)
            throw new ArgumentException(
                $"xyzBuffer 长度不足，需要 {neededSize}，实际 {xyzBuffer.Length}",
                nameof(xyzBuffer));

        // The caller's array is pinned for the call, so no new array is allocated on this path.
        GCHandle handle = GCHandle.Alloc(xyzBuffer, GCHandleType.Pinned);
        try
        {
            // On return, pointCount holds the number of points the native side wrote, which may
            // differ from the value passed in.
            ThrowIfFailed(
                Get3DModelPoints(modelName, handle.AddrOfPinnedObject(), ref pointCount),
                nameof(Get3DModelPoints), $"model={modelName}, count={pointCount}");
        }
        finally
        {
            // Unpinned in finally, whether or not the native call succeeded.
            handle.Free();
        }
    }

    /// <summary>
    /// 初始化点云内存池。
    /// </summary>
    /// <param name="totalPoints">内存池容量（点为单位）。</param>
    public static void InitializePointCloudPoolCS(int totalPoints)
    {
        // totalPoints is forwarded unchecked and appears in the detail on failure.
        ThrowIfFailed(InitializePointCloudPool(totalPoints), nameof(InitializePointCloudPool),
            $"totalPoints={totalPoints}");
    }

    /// <summary>
    /// 释放点云内存池。
    /// </summary>
    public static void FreePointCloudPoolCS()
    {
        // Counterpart of InitializePointCloudPoolCS; takes no arguments.
        ThrowIfFailed(FreePointCloudPool(), nameof(FreePointCloudPool));
    }

    /// <summary>回收全部 3D 模型</summary>
    public static void RecycleAll3DModelsCS()
    {
        // Acts on every 3D model held natively, without naming any.
        ThrowIfFailed(RecycleAll3DModels(), nameof(RecycleAll3DModels));
    }

    /// <summary>回收指定 3D 模型</summary>
    public static void Recycle3DModelCS(string modelName)
    {
        // Affects only the named model; other names stay available.
        ThrowIfFailed(Recycle3DModel(modelName), nameof(Recycle3DModel), $"model={modelName}");
    }

    /// <summary>释放全部 3D 模型内存</summary>
    public static void FreeAll3DModelsCS()
    {
        // Acts on all 3D models at once, with no detail text on failure.
        ThrowIfFailed(FreeAll3DModels(), nameof(FreeAll3DModels));
    }

    // ==================== 统一错误处理 ====================

    private static void ThrowIfFailed(int code, string functionName, string? detail = null)
    {
        // Zero is the only success value. Every other code becomes an exception, and no code is
        // treated as a warning.
        if (code != 0)
        {
            // The exception carries the native function name, the raw code and the optional detail
            // text that each wrapper builds.
            var ex = new ProcessCoreException(functionName, code, detail);
            // Written before throwing, so the message reaches standard error even if a caller
            // catches and discards the exception.
            Console.Error.WriteLine(ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Pins a ShapeImageArray's data array for the lifetime of a using scope and exposes a
    /// ShapeImageView that points into it.
    /// </summary>
    private sealed class PinnedShapeImage : IDisposable
    {
        /// <summary>
        /// A non-readonly field so that Free in Dispose acts on this field. On a readonly struct
        /// field it would act on a defensive copy, and IsAllocated would stay true.
        /// </summary>
        private GCHandle handle;
        /// <summary>
        /// A public field rather than a property, so callers can pass it by reference with in
        /// without copying it.
        /// </summary>
        public ShapeImageView View;

        public PinnedShapeImage(ShapeImageArray image)
        {
            // A null image throws before any handle is allocated, so Dispose never sees a
            // half-built object.
            ArgumentNullException.ThrowIfNull(image);
            // Pins the array before its address is taken. The handle must be freed to let the GC
            // move or collect the array again.
            handle = GCHandle.Alloc(image.Data, GCHandleType.Pinned);
            // The view is built once and records the address and size at construction; it is not
            // refreshed if the image changes later.
            View = new ShapeImageView {
                Data = handle.AddrOfPinnedObject(),
                Width = image.Width,
                Height = image.Height,
                Stride = image.Stride,
                DataLength = (ulong)image.Data.Length
            };
        }

        /// <summary>
        /// Releases the pin taken in the constructor, which ends the validity of View.Data.
        /// </summary>
        public void Dispose()
        {
            // Guarded by IsAllocated, so disposing twice does not free the handle a second time.
            if (handle.IsAllocated) handle.Free();
        }
    }
}
