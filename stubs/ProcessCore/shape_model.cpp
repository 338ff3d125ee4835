// Stand-in for the maker's native ProcessCore library: gradient-direction shape models (training,
// contour, .pcsm files and coarse-to-fine pyramid matching), own code on OpenCV.
#include <algorithm>
#include <cmath>
#include <cstring>
#include <fstream>
#include <opencv2/imgproc.hpp>
#include <random>

#include "common.h"

struct ShapeModelCreateOptions {
    int PyramidLevel, MinEdgeLength, AutoContrast, MinContrast, MaxContrast, GaussianKernelSize;
    float PointSampling;
};
struct ShapeMatchOptions {
    float MinScore;
    int MaxTargets;
    float MaxOverlap, AngleStart, AngleRange, AngleStep, ScaleMin, ScaleMax, ScaleStep, Greediness;
    int UsePolarity, UseSubpixel, GaussianKernelSize;
};
struct ShapeContourPoint { int X, Y; };
struct ShapeModelContourInfo { int Width, Height, CoarseCount, FineCount; };

namespace {

struct ShapePoint { float x, y, dx, dy; };

struct ShapeModel {
    int width = 0, height = 0;
    ShapeModelCreateOptions options{};
    std::vector<std::vector<ShapePoint>> levels;
};

std::map<std::string, ShapeModel>& ShapeModels() {
    static std::map<std::string, ShapeModel> models;
    return models;
}

const char kMagic[4] = {'P', 'C', 'S', 'M'};
const int kVersion = 1;
const int kMaxLevels = 6;
const int kMinLevelSize = 16;
const int kMinLevelPoints = 16;

int Smooth(const cv::Mat& src, int kernel, cv::Mat& dst) {
    if (kernel == 0 || kernel == 1) {
        dst = src.clone();
        return PC_OK;
    }
    if (kernel < 0 || kernel % 2 == 0) return PC_INVALID;
    cv::GaussianBlur(src, dst, cv::Size(kernel, kernel), 0);
    return PC_OK;
}

double Hysteresis(const cv::Mat& dx, const cv::Mat& dy, const ShapeModelCreateOptions& o, double& low) {
    if (!o.AutoContrast) {
        low = o.MinContrast;
        return o.MaxContrast;
    }
    // Derived from the image: Otsu's split of the gradient magnitudes (in gray-value steps).
    cv::Mat fx, fy, magnitude, magnitude8, unused;
    dx.convertTo(fx, CV_32F, 0.25);
    dy.convertTo(fy, CV_32F, 0.25);
    cv::magnitude(fx, fy, magnitude);
    magnitude.convertTo(magnitude8, CV_8U);
    double high = cv::threshold(magnitude8, unused, 0, 255, cv::THRESH_OTSU);
    low = high / 2;
    return high;
}

std::vector<ShapePoint> ExtractPoints(const cv::Mat& image, const cv::Mat& mask, const ShapeModelCreateOptions& o,
                                      int level, double cx, double cy) {
    std::vector<ShapePoint> points;
    cv::Mat dx, dy, edges;
    cv::Sobel(image, dx, CV_16S, 1, 0, 3);
    cv::Sobel(image, dy, CV_16S, 0, 1, 3);
    double low = 0, high = Hysteresis(dx, dy, o, low);
    if (o.AutoContrast && high < 1) return points;
    // Sobel scales a gray-value step by 4.
    cv::Canny(dx, dy, edges, low * 4, high * 4, true);
    if (!mask.empty()) edges.setTo(0, mask != 1);

    int minLength = std::max(1, o.MinEdgeLength >> level);
    double scale = 1.0 / (1 << level);
    std::vector<cv::Point> chain, stack;
    for (int y = 0; y < edges.rows; y++)
        for (int x = 0; x < edges.cols; x++) {
            if (!edges.at<uchar>(y, x)) continue;
            chain.clear();
            stack.assign(1, cv::Point(x, y));
            edges.at<uchar>(y, x) = 0;
            while (!stack.empty()) {
                cv::Point p = stack.back();
                stack.pop_back();
                chain.push_back(p);
                for (int ny = std::max(0, p.y - 1); ny <= std::min(edges.rows - 1, p.y + 1); ny++)
                    for (int nx = std::max(0, p.x - 1); nx <= std::min(edges.cols - 1, p.x + 1); nx++)
                        if (edges.at<uchar>(ny, nx)) {
                            edges.at<uchar>(ny, nx) = 0;
                            stack.emplace_back(nx, ny);
                        }
            }
            if ((int)chain.size() < minLength) continue;
            double next = 0;
            for (size_t i = 0; i < chain.size(); i++) {
                if (o.PointSampling > 1) {
                    if (i < next) continue;
                    next += o.PointSampling;
                }
                const cv::Point& p = chain[i];
                float gx = dx.at<short>(p), gy = dy.at<short>(p), m = std::sqrt(gx * gx + gy * gy);
                if (m <= 0) continue;
                points.push_back({float(p.x - cx * scale), float(p.y - cy * scale), gx / m, gy / m});
            }
        }
    // A fixed shuffle spreads the first points over the shape, which early termination relies on.
    std::shuffle(points.begin(), points.end(), std::mt19937(12345));
    return points;
}

std::vector<cv::Mat> Pyramid(const cv::Mat& base, int levels) {
    std::vector<cv::Mat> pyramid{base};
    for (int l = 1; l < levels; l++) {
        cv::Mat next;
        cv::pyrDown(pyramid.back(), next);
        pyramid.push_back(next);
    }
    return pyramid;
}

int Train(const cv::Mat& image, const cv::Mat& mask, const ShapeModelCreateOptions& o, ShapeModel& model) {
    cv::Mat smoothed;
    if (int code = Smooth(image, o.GaussianKernelSize, smoothed)) return code;
    model.width = image.cols;
    model.height = image.rows;
    model.options = o;
    double cx = (image.cols - 1) / 2.0, cy = (image.rows - 1) / 2.0;
    int maxLevel = std::min(o.PyramidLevel < 0 ? kMaxLevels - 1 : o.PyramidLevel, kMaxLevels - 1);
    cv::Mat levelImage = smoothed, levelMask = mask;
    for (int l = 0; l <= maxLevel; l++) {
        if (l > 0) {
            if (std::min(levelImage.cols, levelImage.rows) < (o.PyramidLevel < 0 ? 2 * kMinLevelSize : 8)) break;
            cv::pyrDown(levelImage, levelImage);
            if (!levelMask.empty())
                cv::resize(levelMask, levelMask, levelImage.size(), 0, 0, cv::INTER_NEAREST);
        }
        auto points = ExtractPoints(levelImage, levelMask, o, l, cx, cy);
        // Automatic depth stops before a level gets too small to match.
        if (l > 0 && (points.empty() || (o.PyramidLevel < 0 && (int)points.size() < kMinLevelPoints))) break;
        if (l == 0 && points.empty()) return PC_INVALID;
        model.levels.push_back(std::move(points));
    }
    return PC_OK;
}

struct Pose {
    double x, y, angle, scale, score;
};

struct OffsetPoint {
    int ox, oy;
    float dx, dy;
};

struct Matcher {
    const ShapeModel& model;
    const ShapeMatchOptions& o;
    std::vector<cv::Mat> gx, gy;
    double modelRadius = 1;

    Matcher(const ShapeModel& m, const ShapeMatchOptions& options, const cv::Mat& smoothed) : model(m), o(options) {
        for (const ShapePoint& p : model.levels[0]) modelRadius = std::max(modelRadius, (double)std::hypot(p.x, p.y));
        for (const cv::Mat& image : Pyramid(smoothed, (int)model.levels.size())) {
            cv::Mat x, y, magnitude;
            cv::Sobel(image, x, CV_32F, 1, 0, 3);
            cv::Sobel(image, y, CV_32F, 0, 1, 3);
            cv::magnitude(x, y, magnitude);
            // Below one gray-value step a direction is noise.
            cv::Mat weak = magnitude < 4;
            magnitude.setTo(1, weak);
            x /= magnitude;
            y /= magnitude;
            x.setTo(0, weak);
            y.setTo(0, weak);
            gx.push_back(x);
            gy.push_back(y);
        }
    }

    std::vector<OffsetPoint> Place(int level, double angle, double scale) const {
        double a = angle * CV_PI / 180, c = std::cos(a), s = std::sin(a);
        std::vector<OffsetPoint> placed;
        placed.reserve(model.levels[level].size());
        for (const ShapePoint& p : model.levels[level])
            placed.push_back({(int)std::lround(scale * (c * p.x - s * p.y)), (int)std::lround(scale * (s * p.x + c * p.y)),
                              float(c * p.dx - s * p.dy), float(s * p.dx + c * p.dy)});
        return placed;
    }

    // Mean agreement of model and image gradient directions; 0 once the pose can no longer reach
    // minScore under the greediness rule.
    double Score(int level, const std::vector<OffsetPoint>& placed, int x, int y, double minScore) const {
        const cv::Mat &mx = gx[level], &my = gy[level];
        const int n = (int)placed.size();
        if (n == 0) return 0;
        double g = std::clamp((double)o.Greediness, 0.0, 1.0);
        double f = g >= 1 ? 0 : (1 - g * minScore) / (1 - g);
        double sum = 0;
        for (int j = 0; j < n; j++) {
            const OffsetPoint& p = placed[j];
            int px = x + p.ox, py = y + p.oy;
            if (px >= 0 && py >= 0 && px < mx.cols && py < mx.rows) {
                double d = p.dx * mx.at<float>(py, px) + p.dy * my.at<float>(py, px);
                sum += o.UsePolarity == 2 ? std::fabs(d) : d;
            }
            if (minScore > 0) {
                double partial = (o.UsePolarity == 0 ? std::fabs(sum) : sum) / n, k = double(j + 1) / n;
                double limit = g >= 1 ? minScore * k : std::min(minScore - 1 + f * k, minScore * k);
                if (partial < limit) return 0;
            }
        }
        return o.UsePolarity == 0 ? std::fabs(sum / n) : sum / n;
    }

    double Score(int level, const Pose& pose) const {
        return Score(level, Place(level, pose.angle, pose.scale), (int)pose.x, (int)pose.y, 0);
    }

    double AngleStep(int level) const {
        double automatic = std::atan(1.0 / (modelRadius * o.ScaleMax / (1 << level))) * 180 / CV_PI;
        return o.AngleStep > 0 ? std::max((double)o.AngleStep, level ? automatic : 0) : automatic;
    }

    std::vector<Pose> Search() const {
        int top = (int)model.levels.size() - 1;
        double angleStep = AngleStep(top), minTop = o.MinScore * (top ? 0.75 : 1);
        std::vector<double> angles, scales;
        bool full = o.AngleRange >= 360;
        for (double a = o.AngleStart; full ? a < o.AngleStart + o.AngleRange - 1e-9 : a <= o.AngleStart + o.AngleRange + 1e-9;
             a += angleStep)
            angles.push_back(a);
        if (o.ScaleMax <= o.ScaleMin) scales.push_back(o.ScaleMin);
        else
            for (double s = o.ScaleMin; s <= o.ScaleMax + 1e-6; s += o.ScaleStep) scales.push_back(s);

        const cv::Mat& image = gx[top];
        cv::Mat best(image.size(), CV_64F, cv::Scalar(0));
        std::vector<Pose> bestPose(image.total());
        for (double scale : scales)
            for (double angle : angles) {
                auto placed = Place(top, angle, scale);
                for (int y = 0; y < image.rows; y++)
                    for (int x = 0; x < image.cols; x++) {
                        double score = Score(top, placed, x, y, minTop);
                        if (score >= minTop && score > best.at<double>(y, x)) {
                            best.at<double>(y, x) = score;
                            bestPose[y * image.cols + x] = {double(x), double(y), angle, scale, score};
                        }
                    }
            }

        std::vector<Pose> candidates;
        for (int y = 0; y < image.rows; y++)
            for (int x = 0; x < image.cols; x++) {
                double score = best.at<double>(y, x);
                if (score <= 0) continue;
                bool peak = true;
                for (int ny = std::max(0, y - 1); peak && ny <= std::min(image.rows - 1, y + 1); ny++)
                    for (int nx = std::max(0, x - 1); nx <= std::min(image.cols - 1, x + 1); nx++) {
                        double other = best.at<double>(ny, nx);
                        if (other > score || (other == score && ny * image.cols + nx < y * image.cols + x)) {
                            peak = false;
                            break;
                        }
                    }
                if (peak) candidates.push_back(bestPose[y * image.cols + x]);
            }

        std::vector<Pose> results;
        for (Pose pose : candidates) {
            double scaleStep = o.ScaleStep / 2;
            for (int level = top - 1; level >= 0; level--, scaleStep /= 2) {
                pose.x *= 2;
                pose.y *= 2;
                pose = Refine(level, pose, 2, AngleStep(level), scaleStep);
            }
            if (top == 0) pose.score = Score(0, pose);
            if (o.UseSubpixel) Subpixel(pose);
            if (pose.score >= o.MinScore) results.push_back(pose);
        }
        return results;
    }

    Pose Refine(int level, const Pose& start, int radius, double angleStep, double scaleStep) const {
        Pose best = start;
        best.score = -1;
        for (int da = -1; da <= 1; da++) {
            if (da && o.AngleRange <= 0) continue;
            for (int ds = -1; ds <= 1; ds++) {
                double scale = start.scale + ds * scaleStep;
                if (ds && (o.ScaleMax <= o.ScaleMin || scale < o.ScaleMin || scale > o.ScaleMax)) continue;
                double angle = start.angle + da * angleStep;
                auto placed = Place(level, angle, scale);
                for (int dy = -radius; dy <= radius; dy++)
                    for (int dx = -radius; dx <= radius; dx++) {
                        double score = Score(level, placed, (int)start.x + dx, (int)start.y + dy, 0);
                        if (score > best.score) best = {start.x + dx, start.y + dy, angle, scale, score};
                    }
            }
        }
        return best;
    }

    static double Vertex(double minus, double centre, double plus) {
        double denominator = minus - 2 * centre + plus;
        return denominator < 0 ? std::clamp((minus - plus) / (2 * denominator), -0.5, 0.5) : 0;
    }

    void Subpixel(Pose& pose) const {
        auto at = [&](double dx, double dy, double da) {
            return Score(0, Pose{pose.x + dx, pose.y + dy, pose.angle + da, pose.scale, 0});
        };
        double step = AngleStep(0);
        double ox = Vertex(at(-1, 0, 0), pose.score, at(1, 0, 0));
        double oy = Vertex(at(0, -1, 0), pose.score, at(0, 1, 0));
        double oa = o.AngleRange > 0 ? Vertex(at(0, 0, -step), pose.score, at(0, 0, step)) : 0;
        pose.x += ox;
        pose.y += oy;
        pose.angle += oa * step;
    }

    cv::Rect2d Box(const Pose& pose) const {
        double a = pose.angle * CV_PI / 180, c = std::cos(a) * pose.scale, s = std::sin(a) * pose.scale;
        double hw = (model.width - 1) / 2.0, hh = (model.height - 1) / 2.0;
        double ex = std::fabs(c) * hw + std::fabs(s) * hh, ey = std::fabs(s) * hw + std::fabs(c) * hh;
        return {pose.x - ex, pose.y - ey, 2 * ex + 1, 2 * ey + 1};
    }
};

}  // namespace

PC_API int CreateShapeModelFromArray(const ShapeImageView* image, const char* modelName,
                                     const ShapeModelCreateOptions* options, const ShapeImageView* mask) {
    return Guard([&] {
        if (!modelName || !options) return PC_NULL;
        int code = CheckView(image);
        if (code == PC_OK && mask) code = CheckView(mask);
        if (code != PC_OK) return code;
        if (mask && (mask->Width != image->Width || mask->Height != image->Height)) return PC_INVALID;
        ShapeModel model;
        code = Train(ViewMat(*image), mask ? ViewMat(*mask) : cv::Mat(), *options, model);
        if (code == PC_OK) ShapeModels()[modelName] = std::move(model);
        return code;
    });
}

PC_API int GetShapeModelContour(const char* modelName, ShapeContourPoint* coarse, int coarseCapacity,
                                ShapeContourPoint* fine, int fineCapacity, ShapeModelContourInfo* info) {
    return Guard([&] {
        if (!modelName || !info) return PC_NULL;
        auto it = ShapeModels().find(modelName);
        if (it == ShapeModels().end()) return PC_NOT_FOUND;
        const ShapeModel& model = it->second;
        const auto &finePoints = model.levels.front(), &coarsePoints = model.levels.back();
        *info = {model.width, model.height, (int)coarsePoints.size(), (int)finePoints.size()};
        if (!coarse && !fine && coarseCapacity == 0 && fineCapacity == 0) return PC_OK;
        if (coarseCapacity < info->CoarseCount || fineCapacity < info->FineCount) return PC_BUFFER;
        if ((!coarse && info->CoarseCount) || (!fine && info->FineCount)) return PC_NULL;
        double cx = (model.width - 1) / 2.0, cy = (model.height - 1) / 2.0, scale = 1 << (model.levels.size() - 1);
        for (size_t i = 0; i < finePoints.size(); i++)
            fine[i] = {(int)std::lround(finePoints[i].x + cx), (int)std::lround(finePoints[i].y + cy)};
        for (size_t i = 0; i < coarsePoints.size(); i++)
            coarse[i] = {(int)std::lround(coarsePoints[i].x * scale + cx), (int)std::lround(coarsePoints[i].y * scale + cy)};
        return PC_OK;
    });
}

PC_API int WriteShapeModel(const char* modelName, const char* outputPath) {
    return Guard([&] {
        if (!modelName || !outputPath) return PC_NULL;
        auto it = ShapeModels().find(modelName);
        if (it == ShapeModels().end()) return PC_NOT_FOUND;
        const ShapeModel& model = it->second;
        std::ofstream out(outputPath, std::ios::binary);
        if (!out) return PC_INVALID;
        int header[4] = {kVersion, model.width, model.height, (int)model.levels.size()};
        out.write(kMagic, 4);
        out.write((const char*)header, sizeof header);
        out.write((const char*)&model.options, sizeof model.options);
        for (const auto& level : model.levels) {
            int count = (int)level.size();
            out.write((const char*)&count, sizeof count);
            out.write((const char*)level.data(), count * sizeof(ShapePoint));
        }
        return out ? PC_OK : PC_INVALID;
    });
}

PC_API int ReadShapeModel(const char* inputPath, const char* modelName) {
    return Guard([&] {
        if (!inputPath || !modelName) return PC_NULL;
        std::ifstream in(inputPath, std::ios::binary);
        if (!in) return PC_NOT_FOUND;
        char magic[4];
        int header[4];
        ShapeModel model;
        if (!in.read(magic, 4) || std::memcmp(magic, kMagic, 4) || !in.read((char*)header, sizeof header) ||
            header[0] != kVersion || header[1] <= 0 || header[2] <= 0 || header[3] < 1 || header[3] > kMaxLevels ||
            !in.read((char*)&model.options, sizeof model.options))
            return PC_INVALID;
        model.width = header[1];
        model.height = header[2];
        for (int l = 0; l < header[3]; l++) {
            int count = 0;
            if (!in.read((char*)&count, sizeof count) || count < 0 || count > model.width * model.height)
                return PC_INVALID;
            std::vector<ShapePoint> points(count);
            if (!in.read((char*)points.data(), count * sizeof(ShapePoint))) return PC_INVALID;
            model.levels.push_back(std::move(points));
        }
        ShapeModels()[modelName] = std::move(model);
        return PC_OK;
    });
}

PC_API int FindShapeModelsFromArray(const ShapeImageView* image, const char* modelName,
                                    const ShapeMatchOptions* options, ShapeMatchResult* results, int capacity,
                                    int* resultCount) {
    return Guard([&] {
        if (!modelName || !options || !resultCount) return PC_NULL;
        *resultCount = 0;
        if (int code = CheckView(image)) return code;
        auto it = ShapeModels().find(modelName);
        if (it == ShapeModels().end()) return PC_NOT_FOUND;
        const ShapeMatchOptions& o = *options;
        if (o.ScaleMin <= 0 || o.ScaleMax < o.ScaleMin || (o.ScaleMax > o.ScaleMin && o.ScaleStep <= 0) ||
            o.AngleRange < 0 || o.AngleStep < 0)
            return PC_INVALID;
        cv::Mat smoothed;
        if (int code = Smooth(ViewMat(*image), o.GaussianKernelSize, smoothed)) return code;
        Matcher matcher(it->second, o, smoothed);
        auto poses = matcher.Search();
        std::sort(poses.begin(), poses.end(), [](const Pose& a, const Pose& b) { return a.score > b.score; });
        std::vector<Pose> kept;
        for (const Pose& pose : poses) {
            cv::Rect2d box = matcher.Box(pose);
            bool overlaps = false;
            for (const Pose& other : kept) {
                cv::Rect2d otherBox = matcher.Box(other);
                if ((box & otherBox).area() > o.MaxOverlap * std::min(box.area(), otherBox.area())) {
                    overlaps = true;
                    break;
                }
            }
            if (!overlaps) kept.push_back(pose);
            if (o.MaxTargets > 0 && (int)kept.size() == o.MaxTargets) break;
        }
        *resultCount = (int)kept.size();
        if (capacity < *resultCount) return PC_BUFFER;
        if (!results && *resultCount) return PC_NULL;
        for (size_t i = 0; i < kept.size(); i++)
            results[i] = {kept[i].x, kept[i].y, kept[i].angle, kept[i].scale, std::min(1.0, kept[i].score)};
        return PC_OK;
    });
}
