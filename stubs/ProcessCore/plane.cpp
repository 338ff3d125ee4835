// Stand-in for the maker's native ProcessCore library: plane fitting (Open3D's RANSAC, least
// squares), plane models, grid triangulation and projection onto a plane.
#include <Eigen/Eigenvalues>
#include <algorithm>
#include <cmath>
#include <limits>
#include <open3d/geometry/PointCloud.h>

#include "common.h"

namespace {

// Unit normal with c >= 0.
void WritePlane(Eigen::Vector3d normal, double d, double* plane) {
    double length = normal.norm();
    double sign = normal.z() < 0 ? -1 : 1;
    normal *= sign / length;
    plane[0] = normal.x();
    plane[1] = normal.y();
    plane[2] = normal.z();
    plane[3] = d * sign / length;
}

int FindPlane(const char* name, Model3D*& plane) {
    if (int code = FindModel(name, plane)) return code;
    return plane->isPlane ? PC_OK : PC_INVALID;
}

// The point in the plane frame: (X', Y', height above the plane).
Eigen::Vector3d ToPlane(const Model3D& plane, const Eigen::Vector3d& p) {
    Eigen::Vector3d q = p - plane.origin;
    return {q.dot(plane.xAxis), q.dot(plane.yAxis), q.dot(plane.normal)};
}

const double kMaxPixels = 1e8;

}  // namespace

PC_API int FitPlaneToObject3DModelRansac(const char* modelName, const char* outputName, float distanceThreshold,
                                         int ransacN, double* planeCoefficients, int maxIterations) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!planeCoefficients) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        if (!(distanceThreshold > 0) || maxIterations <= 0 || ransacN < 3) return PC_WINDOW;
        if (model->points.empty()) return PC_EMPTY;
        if ((int)model->points.size() < ransacN) return PC_FIT;
        open3d::geometry::PointCloud cloud(model->points);
        auto [plane, inliers] = cloud.SegmentPlane(distanceThreshold, ransacN, maxIterations);
        if (inliers.empty()) return PC_FIT;
        WritePlane(plane.head<3>(), plane[3], planeCoefficients);
        Models()[outputName && *outputName ? outputName : modelName] = Subset(*model, inliers);
        return PC_OK;
    });
}

PC_API int FitPlaneToObject3DModelLeastSquares(const char* modelName, double* planeCoefficients) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!planeCoefficients) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        if (model->points.empty()) return PC_EMPTY;
        if (model->points.size() < 3) return PC_FIT;
        Eigen::Vector3d centroid = Eigen::Vector3d::Zero();
        for (const auto& p : model->points) centroid += p;
        centroid /= double(model->points.size());
        Eigen::Matrix3d covariance = Eigen::Matrix3d::Zero();
        for (const auto& p : model->points) covariance += (p - centroid) * (p - centroid).transpose();
        Eigen::SelfAdjointEigenSolver<Eigen::Matrix3d> solver(covariance);
        // Points on a line leave two eigenvalues at zero.
        if (solver.eigenvalues()[1] <= 1e-12 * std::max(1.0, solver.eigenvalues()[2])) return PC_FIT;
        Eigen::Vector3d normal = solver.eigenvectors().col(0);
        WritePlane(normal, -normal.dot(centroid), planeCoefficients);
        return PC_OK;
    });
}

PC_API int CreatePlaneModelFromCoefficients(const double* planeCoefficients, const char* outputName,
                                            const float* bounds, const float* preferredNormal) {
    return Guard([&] {
        if (!planeCoefficients || !outputName || !bounds || !preferredNormal) return PC_NULL;
        Eigen::Vector3d normal(planeCoefficients[0], planeCoefficients[1], planeCoefficients[2]);
        double length = normal.norm(), d = planeCoefficients[3] / length;
        normal /= length;
        if (normal.dot(Eigen::Vector3d(preferredNormal[0], preferredNormal[1], preferredNormal[2])) < 0) {
            normal = -normal;
            d = -d;
        }
        if (!(std::fabs(normal.z()) > 1e-6) || !(bounds[2] > bounds[0]) || !(bounds[3] > bounds[1])) return PC_INVALID;
        auto onPlane = [&](double x, double y) {
            return Eigen::Vector3d(x, y, -(normal.x() * x + normal.y() * y + d) / normal.z());
        };
        Model3D model;
        for (int j = 0; j <= 100; j++)
            for (int i = 0; i <= 100; i++)
                model.points.push_back(onPlane(bounds[0] + i * (bounds[2] - bounds[0]) / 100.0,
                                               bounds[1] + j * (bounds[3] - bounds[1]) / 100.0));
        model.isPlane = true;
        model.normal = normal;
        model.origin = onPlane((bounds[0] + bounds[2]) / 2.0, (bounds[1] + bounds[3]) / 2.0);
        model.xAxis = (Eigen::Vector3d::UnitX() - normal.x() * normal).normalized();
        model.yAxis = normal.cross(model.xAxis);
        model.step = std::max(bounds[2] - bounds[0], bounds[3] - bounds[1]) / 100.0;
        Models()[outputName] = std::move(model);
        return PC_OK;
    });
}

PC_API int PlaneToHomMat3D(const char* planeModelName, float* homMat3D) {
    return Guard([&] {
        Model3D* plane = nullptr;
        if (!homMat3D) return PC_NULL;
        if (int code = FindPlane(planeModelName, plane)) return code;
        Eigen::Matrix3d rotation;
        rotation << plane->xAxis, plane->yAxis, plane->normal;
        ToHomMat3D(rotation, plane->origin, homMat3D);
        return PC_OK;
    });
}

PC_API int TriangulateObject3DModelWithGrid(const char* modelName, int width, int height, const char* outputModelName,
                                            int stride) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!outputModelName) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        // A model without a depth-map grid (read from a file) is that grid in row order when its
        // point count is width x height; a point that is not finite is a hole.
        bool grid = model->gridWidth == width && model->gridHeight == height;
        bool rows = !model->gridWidth && model->points.size() == size_t(width) * height;
        if (!(grid || rows) || width <= 0 || stride < 1) return PC_INVALID;
        std::vector<int> index(size_t(width) * height, -1);
        for (size_t i = 0; i < model->points.size(); i++)
            if (model->points[i].allFinite()) index[grid ? model->pixels[i] : i] = (int)i;
        Model3D result = *model;
        result.triangles.clear();
        auto at = [&](int x, int y) { return index[size_t(y) * width + x]; };
        for (int y = 0; y + stride < height; y += stride)
            for (int x = 0; x + stride < width; x += stride) {
                int a = at(x, y), b = at(x + stride, y), c = at(x, y + stride), d = at(x + stride, y + stride);
                if (a >= 0 && b >= 0 && c >= 0) result.triangles.emplace_back(a, b, c);
                if (b >= 0 && d >= 0 && c >= 0) result.triangles.emplace_back(b, d, c);
            }
        Models()[outputModelName] = std::move(result);
        return PC_OK;
    });
}

PC_API int ProjectObject3DModelToPlane(const char* modelName, const char* planeModelName, const char* outputDepthImageName,
                                       const char* outputXMapName, const char* outputYMapName, float invalid) {
    return Guard([&] {
        Model3D *model = nullptr, *plane = nullptr;
        if (int code = FindModel(modelName, model)) return code;
        if (int code = FindPlane(planeModelName, plane)) return code;
        if (std::isnan(invalid)) invalid = -0.01f;
        std::vector<Eigen::Vector3d> local;
        Eigen::Vector3d low = Eigen::Vector3d::Constant(std::numeric_limits<double>::max()), high = -low;
        for (const auto& p : model->points) {
            if (!p.allFinite()) continue;
            local.push_back(ToPlane(*plane, p));
            low = low.cwiseMin(local.back());
            high = high.cwiseMax(local.back());
        }
        if (local.empty()) return PC_EMPTY;
        double step = plane->step;
        int cols = int((high.x() - low.x()) / step) + 1, rows = int((high.y() - low.y()) / step) + 1;
        if (double(cols) * rows > kMaxPixels) return PC_INVALID;
        cv::Mat depth(rows, cols, CV_32F, cv::Scalar(-std::numeric_limits<float>::infinity()));
        for (const auto& q : local) {
            // A point at positive Z in the plane's frame is invalid.
            if (q.z() > 0) continue;
            int c = std::min(cols - 1, int(std::lround((q.x() - low.x()) / step)));
            int r = std::min(rows - 1, int(std::lround((q.y() - low.y()) / step)));
            depth.at<float>(r, c) = std::max(depth.at<float>(r, c), float(q.z()));
        }
        depth.setTo(invalid, depth == -std::numeric_limits<float>::infinity());
        cv::Mat xMap(rows, cols, CV_32F), yMap(rows, cols, CV_32F);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++) {
                xMap.at<float>(r, c) = float(low.x() + c * step);
                yMap.at<float>(r, c) = float(low.y() + r * step);
            }
        if (outputDepthImageName && *outputDepthImageName) Images()[outputDepthImageName] = depth;
        if (outputXMapName && *outputXMapName) Images()[outputXMapName] = xMap;
        if (outputYMapName && *outputYMapName) Images()[outputYMapName] = yMap;
        return PC_OK;
    });
}

PC_API int ProjectObject3DModelToPlaneWithRay(const char* modelName, const char* planeModelName,
                                              const char* outputDepthImageName, double* xOrigin, double* yOrigin,
                                              float xStep, float yStep, float invalid) {
    return Guard([&] {
        Model3D *model = nullptr, *plane = nullptr;
        if (!outputDepthImageName || !xOrigin || !yOrigin) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        if (int code = FindPlane(planeModelName, plane)) return code;
        if (!(xStep > 0) || !(yStep > 0) || model->triangles.empty()) return PC_INVALID;
        if (std::isnan(invalid)) invalid = -0.01f;
        std::vector<Eigen::Vector3d> local;
        for (const auto& p : model->points) local.push_back(ToPlane(*plane, p));
        Eigen::Vector3d low = Eigen::Vector3d::Constant(std::numeric_limits<double>::max()), high = -low;
        for (const auto& t : model->triangles)
            for (int k = 0; k < 3; k++) {
                low = low.cwiseMin(local[t[k]]);
                high = high.cwiseMax(local[t[k]]);
            }
        int cols = int(std::lround((high.x() - low.x()) / xStep)) + 1;
        int rows = int(std::lround((high.y() - low.y()) / yStep)) + 1;
        if (double(cols) * rows > kMaxPixels) return PC_INVALID;
        cv::Mat depth(rows, cols, CV_32F, cv::Scalar(-std::numeric_limits<float>::infinity()));
        const Eigen::Vector3d direction = Eigen::Vector3d::UnitZ();
        for (const auto& t : model->triangles) {
            const Eigen::Vector3d &v0 = local[t[0]], e1 = local[t[1]] - v0, e2 = local[t[2]] - v0;
            Eigen::Vector3d h = direction.cross(e2);
            double a = e1.dot(h);
            if (std::fabs(a) < 1e-12) continue;
            Eigen::Vector3d tLow = v0.cwiseMin(local[t[1]]).cwiseMin(local[t[2]]);
            Eigen::Vector3d tHigh = v0.cwiseMax(local[t[1]]).cwiseMax(local[t[2]]);
            int c0 = std::max(0, int(std::ceil((tLow.x() - low.x()) / xStep - 1e-9)));
            int c1 = std::min(cols - 1, int(std::floor((tHigh.x() - low.x()) / xStep + 1e-9)));
            int r0 = std::max(0, int(std::ceil((tLow.y() - low.y()) / yStep - 1e-9)));
            int r1 = std::min(rows - 1, int(std::floor((tHigh.y() - low.y()) / yStep + 1e-9)));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++) {
                    // Möller–Trumbore with the ray through the pixel centre along the normal.
                    Eigen::Vector3d s = Eigen::Vector3d(low.x() + c * xStep, low.y() + r * yStep, 0) - v0;
                    double u = s.dot(h) / a;
                    if (u < -1e-9 || u > 1 + 1e-9) continue;
                    Eigen::Vector3d q = s.cross(e1);
                    double v = direction.dot(q) / a;
                    if (v < -1e-9 || u + v > 1 + 1e-9) continue;
                    float z = float(e2.dot(q) / a);
                    if (z > 0) continue;
                    depth.at<float>(r, c) = std::max(depth.at<float>(r, c), z);
                }
        }
        depth.setTo(invalid, depth == -std::numeric_limits<float>::infinity());
        *xOrigin = low.x();
        *yOrigin = low.y();
        Images()[outputDepthImageName] = depth;
        return PC_OK;
    });
}
