/* Stand-in for the native vision library VisionCore: the seven exports that
   src/NativeCalibrator.cs declares, with its struct layouts. Angles are in radians;
   rotate(p, a) turns a vector counter-clockwise by a. See README.md. */
#include <math.h>

typedef struct { double X; double Y; } PointData;
typedef struct { int Count; PointData **Points; } PointsData;
typedef struct { PointData Center; double Radius; double Rms; } CircleData;

static PointData rotate(PointData p, double a)
{
    PointData r = { p.X * cos(a) - p.Y * sin(a), p.X * sin(a) + p.Y * cos(a) };
    return r;
}

static PointData bilinear(double u, double v, PointData ll, PointData hl, PointData lh, PointData hh)
{
    PointData r = {
        (1 - u) * (1 - v) * ll.X + u * (1 - v) * hl.X + (1 - u) * v * lh.X + u * v * hh.X,
        (1 - u) * (1 - v) * ll.Y + u * (1 - v) * hl.Y + (1 - u) * v * lh.Y + u * v * hh.Y };
    return r;
}

/* Angle of the least-squares line through the points. */
double GetAxisRadian(PointsData *pts)
{
    double mx = 0, my = 0, sxx = 0, sxy = 0;
    int i, n = pts->Count;
    for (i = 0; i < n; i++) { mx += pts->Points[i]->X / n; my += pts->Points[i]->Y / n; }
    for (i = 0; i < n; i++)
    {
        double dx = pts->Points[i]->X - mx, dy = pts->Points[i]->Y - my;
        sxx += dx * dx;
        sxy += dx * dy;
    }
    return atan2(sxy, sxx);
}

/* The points are one mark measured after successive turns of rot about an unknown centre C:
   each consecutive pair A, B gives C = (I - R(rot))^-1 (B - R(rot) A). */
CircleData CircleFit(PointsData *pts, double rot)
{
    CircleData circle = { { 0, 0 }, 0, 0 };
    int i, n = pts->Count;
    double c = cos(rot), s = sin(rot), det = (1 - c) * (1 - c) + s * s, sq = 0;
    if (n < 2)
        return circle;
    for (i = 1; i < n; i++)
    {
        PointData a = rotate(*pts->Points[i - 1], rot), b = *pts->Points[i];
        double vx = b.X - a.X, vy = b.Y - a.Y;
        circle.Center.X += ((1 - c) * vx - s * vy) / det / (n - 1);
        circle.Center.Y += (s * vx + (1 - c) * vy) / det / (n - 1);
    }
    for (i = 0; i < n; i++)
    {
        double d = hypot(pts->Points[i]->X - circle.Center.X, pts->Points[i]->Y - circle.Center.Y);
        circle.Radius += d / n;
        sq += d * d / n;
    }
    circle.Rms = sqrt(fmax(sq - circle.Radius * circle.Radius, 0));
    return circle;
}

PointData TransformImageToStatic(PointData center, PointData offset, double setup, double err, int width, int height,
    int flipY, double psx, double psy, PointData p)
{
    PointData d = { p.X - width / 2.0, p.Y - height / 2.0 };
    d = rotate(d, -err);
    d.X *= psx;
    d.Y *= psy * flipY;
    d = rotate(d, setup);
    d.X += center.X + offset.X;
    d.Y += center.Y + offset.Y;
    return d;
}

PointData TransformStaticToImage(PointData center, PointData offset, double setup, double err, int width, int height,
    int flipY, double psx, double psy, PointData p)
{
    PointData d = { p.X - center.X - offset.X, p.Y - center.Y - offset.Y };
    d = rotate(d, -setup);
    d.X /= psx;
    d.Y /= psy * flipY;
    d = rotate(d, err);
    d.X += width / 2.0;
    d.Y += height / 2.0;
    return d;
}

/* moveLength over the mean travel along the target axis between consecutive points. */
double GetPixelSize2(PointsData *pts, double moveLength, double axisAngle, char target)
{
    double travel = 0;
    int i, n = pts->Count;
    if (n < 2)
        return 0;
    for (i = 1; i < n; i++)
    {
        double dx = pts->Points[i]->X - pts->Points[i - 1]->X, dy = pts->Points[i]->Y - pts->Points[i - 1]->Y;
        travel += fabs(target == 'y' ? -dx * sin(axisAngle) + dy * cos(axisAngle) : dx * cos(axisAngle) + dy * sin(axisAngle));
    }
    return moveLength / (travel / (n - 1));
}

/* (X, Y) relative to the theta origin in the source system, blended between the four motion
   marks at (-/+ markSizeX/2, -/+ markSizeY/2). */
PointData CalcCoordConvert(double X, double Y, double markSizeX, double markSizeY,
    PointData ll, PointData hl, PointData lh, PointData hh,
    double srcRot, int srcFlip, double dstRot, int dstFlip)
{
    PointData q = { X, Y * srcFlip };
    q = rotate(q, srcRot - dstRot);
    q.Y *= dstFlip;
    return bilinear(q.X / markSizeX + 0.5, q.Y / markSizeY + 0.5, ll, hl, lh, hh);
}

/* Finds (u, v) with bilinear(m1..m4)(u, v) = (X, Y) by Newton, then blends s1..s4 there. */
PointData CalcCoordConvertInverse(double X, double Y,
    PointData s1, PointData s2, PointData s3, PointData s4,
    PointData m1, PointData m2, PointData m3, PointData m4)
{
    double u = 0.5, v = 0.5;
    int step;
    for (step = 0; step < 50; step++)
    {
        PointData f = bilinear(u, v, m1, m2, m3, m4);
        double fx = f.X - X, fy = f.Y - Y;
        double jux = (1 - v) * (m2.X - m1.X) + v * (m4.X - m3.X), juy = (1 - v) * (m2.Y - m1.Y) + v * (m4.Y - m3.Y);
        double jvx = (1 - u) * (m3.X - m1.X) + u * (m4.X - m2.X), jvy = (1 - u) * (m3.Y - m1.Y) + u * (m4.Y - m2.Y);
        double det = jux * jvy - jvx * juy;
        double du = (fx * jvy - jvx * fy) / det, dv = (jux * fy - fx * juy) / det;
        u -= du;
        v -= dv;
        if (hypot(du, dv) < 1e-12)
            break;
    }
    return bilinear(u, v, s1, s2, s3, s4);
}
