// Stand-in for the maker's native ProcessCore library: the stores and the shared checks.
#include "common.h"

std::recursive_mutex& StoreMutex() {
    static std::recursive_mutex mutex;
    return mutex;
}

std::map<std::string, cv::Mat>& Images() {
    static std::map<std::string, cv::Mat> images;
    return images;
}

std::map<std::string, Model3D>& Models() {
    static std::map<std::string, Model3D> models;
    return models;
}

int CheckView(const ShapeImageView* view) {
    if (!view || !view->Data) return PC_NULL;
    if (view->Width <= 0 || view->Height <= 0 || view->Stride < view->Width ||
        view->DataLength < uint64_t(view->Height - 1) * view->Stride + view->Width)
        return PC_INVALID;
    return PC_OK;
}

cv::Mat ViewMat(const ShapeImageView& view) {
    return cv::Mat(view.Height, view.Width, CV_8UC1, view.Data, size_t(view.Stride));
}

int FindImage(const char* name, cv::Mat*& image) {
    if (!name) return PC_NULL;
    auto it = Images().find(name);
    if (it == Images().end()) return PC_NOT_FOUND;
    image = &it->second;
    return PC_OK;
}

int FindModel(const char* name, Model3D*& model) {
    if (!name) return PC_NULL;
    auto it = Models().find(name);
    if (it == Models().end()) return PC_NOT_FOUND;
    model = &it->second;
    return PC_OK;
}
