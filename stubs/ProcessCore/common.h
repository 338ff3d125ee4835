// Stand-in for the maker's native ProcessCore library: shared types, name-keyed stores and checks.
#pragma once
#include <Eigen/Core>
#include <cstdint>
#include <map>
#include <mutex>
#include <opencv2/core.hpp>
#include <string>
#include <vector>

#define PC_API extern "C" __attribute__((visibility("default")))

constexpr int PC_OK = 0, PC_NOT_FOUND = -1, PC_BUFFER = -2, PC_INVALID = -3, PC_NULL = -4, PC_WINDOW = -5,
              PC_EMPTY = -6, PC_FIT = -7, PC_FAIL = -999;

struct ShapeImageView {
    uint8_t* Data;
    int Width, Height, Stride;
    uint64_t DataLength;
};
struct AffineMatrix2D { double M11, M12, M13, M21, M22, M23; };
struct AffinePoint2D { double X, Y; };
struct ShapeMatchResult { double CenterX, CenterY, Angle, Scale, Score; };
struct PointCloudContext { float XResolution, YResolution, ZResolution, XOffset, YOffset, ZOffset; };

struct Model3D {
    std::vector<Eigen::Vector3d> points;
    std::vector<Eigen::Vector3i> triangles;
    // Depth-map origin: grid size and the pixel (row * gridWidth + col) of every point.
    int gridWidth = 0, gridHeight = 0;
    std::vector<int> pixels;
    // Plane models keep their frame.
    bool isPlane = false;
    Eigen::Vector3d normal = Eigen::Vector3d::Zero(), origin = Eigen::Vector3d::Zero();
    Eigen::Vector3d xAxis = Eigen::Vector3d::Zero(), yAxis = Eigen::Vector3d::Zero();
    double step = 0;
};

std::recursive_mutex& StoreMutex();
std::map<std::string, cv::Mat>& Images();
std::map<std::string, Model3D>& Models();

// Runs f under the store lock; C++ exceptions become PC_FAIL.
template <class F>
int Guard(F f) {
    try {
        std::lock_guard<std::recursive_mutex> lock(StoreMutex());
        return f();
    } catch (...) {
        return PC_FAIL;
    }
}

int CheckView(const ShapeImageView* view);
cv::Mat ViewMat(const ShapeImageView& view);
int FindImage(const char* name, cv::Mat*& image);
int FindModel(const char* name, Model3D*& model);
// The points at indices with their pixel links and grid; triangles do not survive a selection.
Model3D Subset(const Model3D& source, const std::vector<size_t>& indices);

// HomMat3D: 7 floats [tx, ty, tz, rx, ry, rz, 0], the rotation as a rotation vector (axis times angle).
void ToHomMat3D(const Eigen::Matrix3d& rotation, const Eigen::Vector3d& translation, float* hom);
void FromHomMat3D(const float* hom, Eigen::Matrix3d& rotation, Eigen::Vector3d& translation);
