// Stand-in for the maker's native ProcessCore library: the image store's functions, on OpenCV.
#include <cstring>
#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>

#include "common.h"

namespace {

// Runs op on the named image and stores its result under outputName; an input OpenCV cannot
// process that way is an invalid argument.
template <class F>
int Produce(const char* name, const char* outputName, F op) {
    return Guard([&] {
        cv::Mat* source = nullptr;
        if (!outputName) return PC_NULL;
        if (int code = FindImage(name, source)) return code;
        cv::Mat result;
        int code;
        try {
            code = op(*source, result);
        } catch (const cv::Exception&) {
            return PC_INVALID;
        }
        if (code == PC_OK) Images()[outputName] = result;
        return code;
    });
}

bool OddKernel(int size) { return size > 0 && size % 2 == 1; }

int Morph(const char* name, const char* outputName, int size, int shape, int operation) {
    return Produce(name, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        static const int shapes[] = {cv::MORPH_RECT, cv::MORPH_ELLIPSE, cv::MORPH_CROSS};
        if (size < 1 || shape < 0 || shape > 2) return PC_INVALID;
        cv::morphologyEx(source, result, operation, cv::getStructuringElement(shapes[shape], cv::Size(size, size)));
        return PC_OK;
    });
}

}  // namespace

PC_API int ReadImage(const char* imagePath, const char* imageName) {
    return Guard([&] {
        if (!imagePath || !imageName) return PC_NULL;
        cv::Mat image = cv::imread(imagePath, cv::IMREAD_UNCHANGED);
        if (image.empty()) return PC_NOT_FOUND;
        Images()[imageName] = image;
        return PC_OK;
    });
}

PC_API int WriteImage(const char* imageName, const char* outputPath) {
    return Guard([&] {
        cv::Mat* image = nullptr;
        if (!outputPath) return PC_NULL;
        if (int code = FindImage(imageName, image)) return code;
        try {
            return cv::imwrite(outputPath, *image) ? PC_OK : PC_INVALID;
        } catch (const cv::Exception&) {
            return PC_INVALID;
        }
    });
}

PC_API int GetImageInfo(const char* imageName, int* width, int* height, int* channels, int* depth) {
    return Guard([&] {
        cv::Mat* image = nullptr;
        if (!width || !height || !channels || !depth) return PC_NULL;
        if (int code = FindImage(imageName, image)) return code;
        *width = image->cols;
        *height = image->rows;
        *channels = image->channels();
        *depth = image->depth();
        return PC_OK;
    });
}

PC_API int GetImageMinMax(const char* imageName, float* minValue, float* maxValue) {
    return Guard([&] {
        cv::Mat* image = nullptr;
        if (!minValue || !maxValue) return PC_NULL;
        if (int code = FindImage(imageName, image)) return code;
        double low = 0, high = 0;
        cv::minMaxLoc(image->reshape(1), &low, &high);
        *minValue = float(low);
        *maxValue = float(high);
        return PC_OK;
    });
}

PC_API int GetImageData(const char* imageName, void* dataBuffer, int bufferSize) {
    return Guard([&] {
        cv::Mat* image = nullptr;
        if (!dataBuffer) return PC_NULL;
        if (int code = FindImage(imageName, image)) return code;
        size_t rowBytes = image->cols * image->elemSize();
        if (bufferSize < 0 || size_t(bufferSize) < rowBytes * image->rows) return PC_BUFFER;
        for (int y = 0; y < image->rows; y++)
            std::memcpy(static_cast<uint8_t*>(dataBuffer) + y * rowBytes, image->ptr(y), rowBytes);
        return PC_OK;
    });
}

PC_API int GetImagePixelValue(const char* imageName, int x, int y, float* pixelValue) {
    return Guard([&] {
        cv::Mat* image = nullptr;
        if (!pixelValue) return PC_NULL;
        if (int code = FindImage(imageName, image)) return code;
        if (x < 0 || y < 0 || x >= image->cols || y >= image->rows) return PC_INVALID;
        cv::Mat pixel;
        (*image)(cv::Rect(x, y, 1, 1)).convertTo(pixel, CV_64F);
        *pixelValue = float(pixel.ptr<double>(0)[0]);
        return PC_OK;
    });
}

PC_API int ThresholdImage(const char* imageName, const char* outputName, float thresholdValue) {
    if (imageName && outputName && std::strcmp(imageName, outputName) == 0) return PC_INVALID;
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        cv::Mat values;
        source.convertTo(values, CV_32F);
        result = values > thresholdValue;
        return PC_OK;
    });
}

PC_API int TruncateImage(const char* imageName, const char* outputName, float minValue, float maxValue) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (minValue > maxValue) return PC_INVALID;
        cv::Mat values;
        source.convertTo(values, CV_64F);
        values = cv::max(cv::min(values, maxValue), minValue);
        values.convertTo(result, source.type());
        return PC_OK;
    });
}

PC_API int ScaleImageRange(const char* imageName, const char* outputName, float minValue, float maxValue) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (!(maxValue > minValue)) return PC_INVALID;
        cv::Mat values;
        source.convertTo(values, CV_64F);
        values = cv::max(cv::min(values, maxValue), minValue);
        double scale = 255.0 / (maxValue - minValue);
        values.convertTo(result, CV_8U, scale, -minValue * scale);
        return PC_OK;
    });
}

PC_API int ConvertImageType(const char* imageName, const char* outputName, int targetDepth) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (targetDepth < CV_8U || targetDepth > CV_64F) return PC_INVALID;
        source.convertTo(result, CV_MAKETYPE(targetDepth, source.channels()));
        return PC_OK;
    });
}

PC_API int MeanFilterImage(const char* imageName, const char* outputName, int kernelSize) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (!OddKernel(kernelSize)) return PC_INVALID;
        cv::blur(source, result, cv::Size(kernelSize, kernelSize));
        return PC_OK;
    });
}

PC_API int GaussianFilterImage(const char* imageName, const char* outputName, int kernelSize, float sigma) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (!OddKernel(kernelSize)) return PC_INVALID;
        cv::GaussianBlur(source, result, cv::Size(kernelSize, kernelSize), sigma > 0 ? sigma : 0);
        return PC_OK;
    });
}

PC_API int MedianFilterImage(const char* imageName, const char* outputName, int kernelSize) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (!OddKernel(kernelSize)) return PC_INVALID;
        cv::medianBlur(source, result, kernelSize);
        return PC_OK;
    });
}

PC_API int BilateralFilterImage(const char* imageName, const char* outputName, int kernelSize, float sigmaColor,
                                float sigmaSpace) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (!OddKernel(kernelSize)) return PC_INVALID;
        cv::bilateralFilter(source, result, kernelSize, sigmaColor, sigmaSpace);
        return PC_OK;
    });
}

PC_API int CannyEdgeDetection(const char* imageName, const char* outputName, float threshold1, float threshold2) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (source.depth() != CV_8U) return PC_INVALID;
        cv::Mat gray = source;
        if (source.channels() > 1) cv::cvtColor(source, gray, source.channels() == 4 ? cv::COLOR_BGRA2GRAY : cv::COLOR_BGR2GRAY);
        cv::Canny(gray, result, threshold1, threshold2);
        return PC_OK;
    });
}

PC_API int ErodeImage(const char* n, const char* o, int size, int shape) { return Morph(n, o, size, shape, cv::MORPH_ERODE); }
PC_API int DilateImage(const char* n, const char* o, int size, int shape) { return Morph(n, o, size, shape, cv::MORPH_DILATE); }
PC_API int OpenImage(const char* n, const char* o, int size, int shape) { return Morph(n, o, size, shape, cv::MORPH_OPEN); }
PC_API int CloseImage(const char* n, const char* o, int size, int shape) { return Morph(n, o, size, shape, cv::MORPH_CLOSE); }
PC_API int MorphologicalGradientImage(const char* n, const char* o, int size, int shape) {
    return Morph(n, o, size, shape, cv::MORPH_GRADIENT);
}
PC_API int TopHatImage(const char* n, const char* o, int size, int shape) { return Morph(n, o, size, shape, cv::MORPH_TOPHAT); }
PC_API int BlackHatImage(const char* n, const char* o, int size, int shape) {
    return Morph(n, o, size, shape, cv::MORPH_BLACKHAT);
}

PC_API int FindContoursInImage(const char* imageName, const char* outputName, int mode, int method) {
    return Produce(imageName, outputName, [&](const cv::Mat& source, cv::Mat& result) {
        if (mode < 0 || mode > 3 || method < 0 || method > 3 || source.type() != CV_8UC1) return PC_INVALID;
        std::vector<std::vector<cv::Point>> contours;
        // OpenCV numbers the approximation methods from 1.
        cv::findContours(source != 0, contours, mode, method + 1);
        cv::cvtColor(source, result, cv::COLOR_GRAY2BGR);
        for (const auto& contour : contours) {
            cv::Point2f centre;
            float radius = 0;
            cv::minEnclosingCircle(contour, centre, radius);
            cv::circle(result, centre, int(std::lround(radius)), cv::Scalar(255, 0, 0));
        }
        cv::drawContours(result, contours, -1, cv::Scalar(0, 255, 0));
        return PC_OK;
    });
}
