// Stand-in for the maker's native ProcessCore library: the 3D model store (creation, points, files,
// selection, clipping, HomMat3D transforms and memory), with Open3D for the files.
#include <Eigen/Geometry>
#include <algorithm>
#include <cmath>
#include <fstream>
#include <open3d/geometry/PointCloud.h>
#include <open3d/geometry/TriangleMesh.h>
#include <open3d/io/PointCloudIO.h>
#include <open3d/io/TriangleMeshIO.h>
#include <open3d/utility/Logging.h>

#include "common.h"

namespace {

// Open3D's own messages stay below errors, out of the caller's output.
const bool kQuietOpen3D = [] {
    open3d::utility::SetVerbosityLevel(open3d::utility::VerbosityLevel::Error);
    return true;
}();

std::vector<Eigen::Vector3d>& Pool() {
    static std::vector<Eigen::Vector3d> pool;
    return pool;
}

int FromDepth(const float* depth, int width, int height, const char* modelName, const PointCloudContext& c) {
    if (!modelName) return PC_NULL;
    if (width <= 0 || height <= 0 || !(c.XResolution > 0) || !(c.YResolution > 0) || !(c.ZResolution > 0))
        return PC_INVALID;
    Model3D model;
    model.gridWidth = width;
    model.gridHeight = height;
    for (int row = 0; row < height; row++)
        for (int col = 0; col < width; col++) {
            float z = depth[row * width + col];
            if (!std::isfinite(z)) continue;
            model.points.emplace_back(col * c.XResolution + c.XOffset, row * c.YResolution + c.YOffset,
                                      z * c.ZResolution + c.ZOffset);
            model.pixels.push_back(row * width + col);
        }
    Models()[modelName] = std::move(model);
    return PC_OK;
}

// 0 for ".pcd", 1 for ".ply" (case-insensitive), -1 otherwise.
int FileKind(const std::string& path) {
    auto dot = path.find_last_of('.');
    std::string extension = dot == std::string::npos ? "" : path.substr(dot);
    std::transform(extension.begin(), extension.end(), extension.begin(), ::tolower);
    return extension == ".pcd" ? 0 : extension == ".ply" ? 1 : -1;
}

template <class Keep>
Model3D Select(const Model3D& source, Keep keep) {
    std::vector<size_t> indices;
    for (size_t i = 0; i < source.points.size(); i++)
        if (keep(source.points[i])) indices.push_back(i);
    return Subset(source, indices);
}

}  // namespace

Model3D Subset(const Model3D& source, const std::vector<size_t>& indices) {
    Model3D result;
    result.gridWidth = source.gridWidth;
    result.gridHeight = source.gridHeight;
    for (size_t i : indices) {
        result.points.push_back(source.points[i]);
        if (!source.pixels.empty()) result.pixels.push_back(source.pixels[i]);
    }
    return result;
}

void ToHomMat3D(const Eigen::Matrix3d& rotation, const Eigen::Vector3d& translation, float* hom) {
    Eigen::AngleAxisd axisAngle(rotation);
    Eigen::Vector3d vector = axisAngle.axis() * axisAngle.angle();
    for (int i = 0; i < 3; i++) {
        hom[i] = float(translation[i]);
        hom[3 + i] = float(vector[i]);
    }
    hom[6] = 0;
}

void FromHomMat3D(const float* hom, Eigen::Matrix3d& rotation, Eigen::Vector3d& translation) {
    Eigen::Vector3d vector(hom[3], hom[4], hom[5]);
    double angle = vector.norm();
    rotation = angle > 0 ? Eigen::AngleAxisd(angle, vector / angle).toRotationMatrix() : Eigen::Matrix3d::Identity();
    translation = Eigen::Vector3d(hom[0], hom[1], hom[2]);
}

PC_API int CreateObject3DModelFromDepthMap(const char* imageName, const char* modelName, PointCloudContext context) {
    return Guard([&] {
        cv::Mat* image = nullptr;
        if (int code = FindImage(imageName, image)) return code;
        if (image->type() != CV_32FC1) return PC_INVALID;
        cv::Mat depth = image->isContinuous() ? *image : image->clone();
        return FromDepth(depth.ptr<float>(), depth.cols, depth.rows, modelName, context);
    });
}

PC_API int CreateObject3DModelFromDepthMapData(const float* depthMapData, int width, int height, const char* modelName,
                                               PointCloudContext context) {
    return Guard([&] { return depthMapData ? FromDepth(depthMapData, width, height, modelName, context) : PC_NULL; });
}

PC_API int CreateObject3DModelFromPointCloudData(const float* pointCloudData, int numPoints, const char* modelName) {
    return Guard([&] {
        if (!pointCloudData || !modelName) return PC_NULL;
        if (numPoints <= 0) return PC_INVALID;
        Model3D model;
        for (int i = 0; i < numPoints; i++)
            model.points.emplace_back(pointCloudData[3 * i], pointCloudData[3 * i + 1], pointCloudData[3 * i + 2]);
        Models()[modelName] = std::move(model);
        return PC_OK;
    });
}

PC_API int Get3DModelPointCount(const char* modelName, int* pointCount) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!pointCount) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        *pointCount = (int)model->points.size();
        return PC_OK;
    });
}

PC_API int Get3DModelPoints(const char* modelName, float* xyz, int* pointCount) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!pointCount) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        int count = (int)model->points.size(), capacity = *pointCount;
        *pointCount = count;
        if (!xyz) return PC_OK;
        if (capacity < count) return PC_BUFFER;
        for (int i = 0; i < count; i++)
            for (int k = 0; k < 3; k++) xyz[3 * i + k] = float(model->points[i][k]);
        return PC_OK;
    });
}

PC_API int WriteObject3DModelToFile(const char* modelName, const char* outputPath) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!outputPath) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        int kind = FileKind(outputPath);
        if (kind < 0) return PC_INVALID;
        bool written;
        if (kind == 1 && !model->triangles.empty()) {
            open3d::geometry::TriangleMesh mesh(model->points, model->triangles);
            written = open3d::io::WriteTriangleMesh(outputPath, mesh);
        } else {
            written = open3d::io::WritePointCloud(outputPath, open3d::geometry::PointCloud(model->points));
        }
        return written ? PC_OK : PC_INVALID;
    });
}

PC_API int ReadObject3DModelFromFile(const char* inputPath, const char* modelName) {
    return Guard([&] {
        if (!inputPath || !modelName) return PC_NULL;
        int kind = FileKind(inputPath);
        if (kind < 0) return PC_INVALID;
        if (!std::ifstream(inputPath)) return PC_NOT_FOUND;
        Model3D model;
        open3d::geometry::TriangleMesh mesh;
        if (kind == 1 && open3d::io::ReadTriangleMesh(inputPath, mesh) && !mesh.triangles_.empty()) {
            model.points = mesh.vertices_;
            model.triangles = mesh.triangles_;
        } else {
            open3d::geometry::PointCloud cloud;
            if (!open3d::io::ReadPointCloud(inputPath, cloud)) return PC_NOT_FOUND;
            model.points = cloud.points_;
        }
        Models()[modelName] = std::move(model);
        return PC_OK;
    });
}

PC_API int SelectObject3DModelPoints(const char* modelName, const char* mode, float min, float max,
                                     const char* outputModelName) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!mode || !outputModelName) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        size_t axis = std::string(mode).size() == 1 ? std::string("xyz").find(char(::tolower(mode[0]))) : std::string::npos;
        if (axis == std::string::npos) return PC_BUFFER;
        if (min > max) return PC_INVALID;
        Models()[outputModelName] = Select(*model, [&](const Eigen::Vector3d& p) { return p[axis] >= min && p[axis] <= max; });
        return PC_OK;
    });
}

PC_API int ClipObject3DModelWithRegion(const char* modelName, const float* xPos, const float* yPos, int numPoints,
                                       const char* outputModelName) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!xPos || !yPos || !outputModelName) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        if (numPoints < 3) return PC_INVALID;
        Models()[outputModelName] = Select(*model, [&](const Eigen::Vector3d& p) {
            bool inside = false;
            for (int i = 0, j = numPoints - 1; i < numPoints; j = i++)
                if ((yPos[i] > p.y()) != (yPos[j] > p.y()) &&
                    p.x() < (xPos[j] - xPos[i]) * (p.y() - yPos[i]) / (yPos[j] - yPos[i]) + xPos[i])
                    inside = !inside;
            return inside;
        });
        return PC_OK;
    });
}

PC_API int CreateHomMat3D(const float* rotationMatrix, const float* translationVector, float* homMat3D, int rotationFlag) {
    return Guard([&] {
        if (!rotationMatrix || !translationVector || !homMat3D) return PC_NULL;
        Eigen::Matrix3d rotation;
        Eigen::Vector3d angles(rotationMatrix[0], rotationMatrix[1], rotationMatrix[2]);
        if (rotationFlag == 0) {
            for (int c = 0; c < 3; c++)
                for (int r = 0; r < 3; r++) rotation(r, c) = rotationMatrix[c * 3 + r];
            if (!(rotation.transpose() * rotation).isApprox(Eigen::Matrix3d::Identity(), 1e-3) ||
                std::fabs(rotation.determinant() - 1) > 1e-3)
                return PC_INVALID;
        } else if (rotationFlag == 1) {
            rotation = open3d::geometry::Geometry3D::GetRotationMatrixFromXYZ(angles);
        } else if (rotationFlag == 2) {
            rotation = open3d::geometry::Geometry3D::GetRotationMatrixFromZYX(angles);
        } else {
            return PC_INVALID;
        }
        ToHomMat3D(rotation, Eigen::Vector3d(translationVector[0], translationVector[1], translationVector[2]), homMat3D);
        return PC_OK;
    });
}

PC_API int InvertHomMat3D(const float* homMat3D, float* invertedHomMat3D) {
    return Guard([&] {
        if (!homMat3D || !invertedHomMat3D) return PC_NULL;
        Eigen::Matrix3d rotation;
        Eigen::Vector3d translation;
        FromHomMat3D(homMat3D, rotation, translation);
        ToHomMat3D(rotation.transpose(), -(rotation.transpose() * translation), invertedHomMat3D);
        return PC_OK;
    });
}

PC_API int TransformObject3DModel(const char* modelName, const float* homMat3D, const char* outputModelName) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!homMat3D || !outputModelName) return PC_NULL;
        if (int code = FindModel(modelName, model)) return code;
        Eigen::Matrix3d rotation;
        Eigen::Vector3d translation;
        FromHomMat3D(homMat3D, rotation, translation);
        Model3D result = *model;
        for (auto& p : result.points) p = rotation * p + translation;
        result.origin = rotation * result.origin + translation;
        result.normal = rotation * result.normal;
        result.xAxis = rotation * result.xAxis;
        result.yAxis = rotation * result.yAxis;
        Models()[outputModelName] = std::move(result);
        return PC_OK;
    });
}

PC_API int InitializePointCloudPool(int totalPoints) {
    return Guard([&] {
        if (totalPoints <= 0) return PC_INVALID;
        Pool().reserve(totalPoints);
        return PC_OK;
    });
}

PC_API int FreePointCloudPool() {
    return Guard([&] {
        std::vector<Eigen::Vector3d>().swap(Pool());
        return PC_OK;
    });
}

PC_API int Recycle3DModel(const char* modelName) {
    return Guard([&] {
        if (!modelName) return PC_NULL;
        return Models().erase(modelName) ? PC_OK : PC_NOT_FOUND;
    });
}

PC_API int RecycleAll3DModels() {
    return Guard([&] {
        Models().clear();
        return PC_OK;
    });
}

PC_API int FreeAll3DModels() {
    return Guard([&] {
        Models().clear();
        std::vector<Eigen::Vector3d>().swap(Pool());
        return PC_OK;
    });
}
