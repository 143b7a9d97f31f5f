/*
 * The matrices with which WPF draws a Viewport3D through a PerspectiveCamera, so that 2-D overlays
 * can be placed over the 3-D scene: model points multiplied by view, projection and viewport scale
 * and divided by W land on the pixels where WPF draws them. Matrix3D takes points as row vectors.
 */
using System;
using System.Windows.Media.Media3D;

namespace Infragistics.Common.Util
{
    public static class CameraUtil
    {
        /// <summary>
        /// World to camera space: the camera at the origin, looking down −Z with Y up.
        /// </summary>
        public static Matrix3D GetViewMatrix(Camera camera)
        {
            var projectionCamera = (ProjectionCamera)camera;
            var zAxis = -projectionCamera.LookDirection;
            zAxis.Normalize();
            var xAxis = Vector3D.CrossProduct(projectionCamera.UpDirection, zAxis);
            xAxis.Normalize();
            var yAxis = Vector3D.CrossProduct(zAxis, xAxis);
            var position = (Vector3D)projectionCamera.Position;

            return new Matrix3D(
                xAxis.X, yAxis.X, zAxis.X, 0,
                xAxis.Y, yAxis.Y, zAxis.Y, 0,
                xAxis.Z, yAxis.Z, zAxis.Z, 0,
                -Vector3D.DotProduct(xAxis, position), -Vector3D.DotProduct(yAxis, position), -Vector3D.DotProduct(zAxis, position), 1);
        }

        /// <summary>
        /// Camera space to clip space. FieldOfView is horizontal, so the vertical scale is the
        /// horizontal one times the width-to-height ratio; Z runs from 0 at the near plane to 1 at
        /// the far plane after the divide by W.
        /// </summary>
        public static Matrix3D GetProjectionMatrix(Camera camera, double aspectRatio)
        {
            var perspectiveCamera = (PerspectiveCamera)camera;
            double xScale = 1.0 / Math.Tan(Math.PI * perspectiveCamera.FieldOfView / 360.0);
            double yScale = aspectRatio * xScale;
            double near = perspectiveCamera.NearPlaneDistance;
            double far = perspectiveCamera.FarPlaneDistance;
            double zScale = double.IsPositiveInfinity(far) ? -1 : far / (near - far);

            return new Matrix3D(
                xScale, 0, 0, 0,
                0, yScale, 0, 0,
                0, 0, zScale, -1,
                0, 0, near * zScale, 0);
        }

        /// <summary>
        /// Clip space, X and Y from −1 to 1 with Y up, to the pixels x0 to x1 and y0 to y1 with Y
        /// down.
        /// </summary>
        public static Matrix3D GetViewportScaleMatrix(double x0, double x1, double y0, double y1)
        {
            return new Matrix3D(
                0.5 * (x1 - x0), 0, 0, 0,
                0, -0.5 * (y1 - y0), 0, 0,
                0, 0, 1, 0,
                0.5 * (x0 + x1), 0.5 * (y0 + y1), 0, 1);
        }
    }
}
