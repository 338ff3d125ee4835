// Stand-in for the maker's native ProcessCore library: 2D affine transforms of points and images.
#include <cmath>
#include <opencv2/imgproc.hpp>

#include "common.h"

static AffineMatrix2D Compose(const AffineMatrix2D& a, const AffineMatrix2D& b) {
    // b after a.
    return {b.M11 * a.M11 + b.M12 * a.M21, b.M11 * a.M12 + b.M12 * a.M22, b.M11 * a.M13 + b.M12 * a.M23 + b.M13,
            b.M21 * a.M11 + b.M22 * a.M21, b.M21 * a.M12 + b.M22 * a.M22, b.M21 * a.M13 + b.M22 * a.M23 + b.M23};
}

static AffinePoint2D Apply(const AffineMatrix2D& m, const AffinePoint2D& p) {
    return {m.M11 * p.X + m.M12 * p.Y + m.M13, m.M21 * p.X + m.M22 * p.Y + m.M23};
}

PC_API int GetShapeMatchTransform(const ShapeMatchResult* match, int width, int height, AffineMatrix2D* matrix) {
    return Guard([&] {
        if (!match || !matrix) return PC_NULL;
        double scale = match->Scale;
        if (!(scale > 0)) return PC_INVALID;
        double cx = width > 0 && height > 0 ? (width - 1) / 2.0 : 0;
        double cy = width > 0 && height > 0 ? (height - 1) / 2.0 : 0;
        double a = match->Angle * CV_PI / 180, c = std::cos(a) * scale, s = std::sin(a) * scale;
        *matrix = {c, -s, match->CenterX - (c * cx - s * cy), s, c, match->CenterY - (s * cx + c * cy)};
        return PC_OK;
    });
}

PC_API int InvertAffineTransform2D(const AffineMatrix2D* m, AffineMatrix2D* inverse) {
    return Guard([&] {
        if (!m || !inverse) return PC_NULL;
        double det = m->M11 * m->M22 - m->M12 * m->M21;
        if (!(std::fabs(det) >= 1e-12)) return PC_INVALID;
        double a = m->M22 / det, b = -m->M12 / det, c = -m->M21 / det, d = m->M11 / det;
        *inverse = {a, b, -(a * m->M13 + b * m->M23), c, d, -(c * m->M13 + d * m->M23)};
        return PC_OK;
    });
}

PC_API int ComposeAffineTransform2D(const AffineMatrix2D* first, const AffineMatrix2D* second,
                                    AffineMatrix2D* result) {
    return Guard([&] {
        if (!first || !second || !result) return PC_NULL;
        *result = Compose(*first, *second);
        return PC_OK;
    });
}

PC_API int AffineTransPoint(const AffineMatrix2D* m, const AffinePoint2D* point, AffinePoint2D* result) {
    return Guard([&] {
        if (!m || !point || !result) return PC_NULL;
        *result = Apply(*m, *point);
        return PC_OK;
    });
}

PC_API int AffineTransPoints(const AffineMatrix2D* m, const AffinePoint2D* points, int count,
                             AffinePoint2D* results, int capacity) {
    return Guard([&] {
        if (count < 0) return PC_INVALID;
        if (capacity < count) return PC_BUFFER;
        if (!m || (count > 0 && (!points || !results))) return PC_NULL;
        for (int i = 0; i < count; i++) results[i] = Apply(*m, points[i]);
        return PC_OK;
    });
}

PC_API int AffineTransImage(const ShapeImageView* image, const AffineMatrix2D* m, const ShapeImageView* output,
                            int interpolation, int borderValue) {
    return Guard([&] {
        if (!m) return PC_NULL;
        int code = CheckView(image);
        if (code == PC_OK) code = CheckView(output);
        if (code != PC_OK) return code;
        if (interpolation != 0 && interpolation != 1) return PC_INVALID;
        cv::Mat forward = (cv::Mat_<double>(2, 3) << m->M11, m->M12, m->M13, m->M21, m->M22, m->M23);
        cv::Mat result;
        cv::warpAffine(ViewMat(*image), result, forward, cv::Size(output->Width, output->Height),
                       interpolation == 0 ? cv::INTER_NEAREST : cv::INTER_LINEAR, cv::BORDER_CONSTANT,
                       cv::Scalar(borderValue));
        cv::Mat target = ViewMat(*output);
        result.copyTo(target);
        return PC_OK;
    });
}
