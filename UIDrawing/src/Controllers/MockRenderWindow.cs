/*
 * Projects 3D model coordinates to 2D pixel positions without a real window, using the Camera's
 * view matrix and a projection chosen by its Perspective flag and sized by Extents_X.
 * ModelLocationTo2D converts the camera matrix to System.Numerics, combines it with the projection
 * and maps the result through normalized device coordinates to pixels. AnimateViewChange swaps in
 * the end camera at once, so later projections use it with no in-between steps.
 */
using System;
using System.Numerics;
using System.Windows.Controls;
using System.Windows;
using Display;
using Display.Math;
using Vector2 = Display.Math.Vector2;
using Vector3 = Display.Math.Vector3;
using Matrix4 = Display.Math.Matrix4;

namespace UIDrawing.Controllers
{
    /// <summary>
    /// A "headless" object that implements IRenderWindow without a window
    /// </summary>
    internal class MockRenderWindow : IRenderWindow
    {
        private readonly Vector2 screenSize;
        private bool _IsPerspective => Camera.Perspective;
        private float _extents => (float) Camera.Extents_X;
        public Camera Camera { get; set; } = new(new Display.Math.Vector3(1, 1, 1), new Display.Math.Vector3(-1, -1, -1), new Display.Math.Vector3(0, 0, 1), 2, false, false);

        public MockRenderWindow(Vector2 screenSize)
        {
            this.screenSize = screenSize;
        }


        public double UnitsToPixelRatioX => Camera.Extents_X / screenSize.X;
        public double UnitsToPixelRatioY => Camera.Extents_X / screenSize.X;

        public void AnimateViewChange(Camera start, Camera end)
        {
            Camera = end;
        }

        private float AspectRatio => (float) (screenSize.Y / screenSize.X);

        public Vector2? ModelLocationTo2D(Vector3 coordinate)
        {
            return GetScreenCoordinates(coordinate, DisplayToNumerics(Camera.Get_Matrix4()),
                GetProjectionMatrix(), (int) screenSize.X, (int) screenSize.Y);
        }

        /// <summary>
        /// The perspective branch uses a fixed 45-degree vertical field of view with near 0.1 and
        /// far 20. The orthographic branch builds a box Extents_X wide and AspectRatio times that
        /// tall, so extents 10 on an 800x600 screen give left -5, right 5, bottom -3.75 and top
        /// 3.75.
        /// </summary>
        private System.Numerics.Matrix4x4 GetProjectionMatrix()
        {
            
            if (_IsPerspective)
            {
                const float fov = (float) Math.PI / 4;
                float zNear = .1f;
                float zFar = 20f;

                float tanHalfFov = MathF.Tan(fov / 2);
                float top = zNear * tanHalfFov;
                // Width follows from height divided by AspectRatio, which is height over width, so a
                // 0.75 ratio gives a frustum wider than it is tall.
                float right = top / AspectRatio;


                return Frustum(-right, right, -top, top, zNear,
                    zFar);
            }

            float left = -_extents/2;
            float right2 = _extents/2;
            float bottom = -_extents /2* AspectRatio;
            float top2 = _extents / 2 * AspectRatio;

            float zNear2 = .1f;
            float zFar2 = 100f;

            return CreateOrthographic(left,right2,bottom,top2,zNear2,zFar2);
        }

        private static Vector2 GetScreenCoordinates(Vector3 point3D, System.Numerics.Matrix4x4 viewMatrix, System.Numerics.Matrix4x4 projectionMatrix, int screenWidth, int screenHeight)
        {
           

            // Transform the point
            var combined = viewMatrix * projectionMatrix;
            // The point gets w = 1 so the matrices' translation applies, and System.Numerics
            // multiplies row vectors, which is why view comes before projection in the combined
            // matrix.
            var clipSpace = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(new System.Numerics.Vector3((float) point3D.X, (float) point3D.Y, (float) point3D.Z), 1), combined);

            // Perspective divide to get NDC
            Vector3 ndc = new(clipSpace.X / clipSpace.W, clipSpace.Y / clipSpace.W, clipSpace.Z / clipSpace.W);

            // Convert NDC to screen coordinates
            double x = (ndc.X + 1.0) * 0.5 * screenWidth;
            // Screen y grows downward, so NDC y of +1 maps to pixel row 0; NDC (0, 0) on an
            // 800x600 screen lands at (400, 300).
            double y = (1.0 - ndc.Y) * 0.5 * screenHeight;

            return new Vector2(x, y);
        }

        private static System.Numerics.Matrix4x4 DisplayToNumerics(Matrix4 customMatrix)
        {
            // Copies the matrix row for row, narrowing each component to float for
            // System.Numerics.
            return new System.Numerics.Matrix4x4(
                (float)customMatrix.Row0.X, (float)customMatrix.Row0.Y, (float)customMatrix.Row0.Z, (float)customMatrix.Row0.W,
                (float)customMatrix.Row1.X, (float)customMatrix.Row1.Y, (float)customMatrix.Row1.Z, (float)customMatrix.Row1.W,
                (float)customMatrix.Row2.X, (float)customMatrix.Row2.Y, (float)customMatrix.Row2.Z, (float)customMatrix.Row2.W,
                (float)customMatrix.Row3.X, (float)customMatrix.Row3.Y, (float)customMatrix.Row3.Z, (float)customMatrix.Row3.W);
        }
        private static System.Numerics.Matrix4x4 Frustum(float left, float right, float bottom, float top, float near, float far)
        {
            float rl = 1.0f / (right - left);
            float tb = 1.0f / (top - bottom);
            float nf = 1.0f / (far - near);

            // Row-vector layout of a frustum projection: the -1 in the third row copies -z into w,
            // so the divide by w in GetScreenCoordinates shrinks distant points, and visible
            // points lie at negative z.
            return new System.Numerics.Matrix4x4(
                2.0f * near * rl, 0, 0, 0,
                0, 2.0f * near * tb, 0, 0,
                (right + left) * rl, (top + bottom) * tb, -(far + near) * nf, -1,
                0, 0, -2.0f * far * near * nf, 0
            );
        }
        public static System.Numerics.Matrix4x4 CreateOrthographic(float left, float right, float bottom, float top, float nearPlane, float farPlane)
        {
            float m11 = 2 / (right - left);
            float m22 = 2 / (top - bottom);
            float m33 = -2 / (farPlane - nearPlane);
            float m44 = 1;
            float m41 = -(right + left) / (right - left);
            float m42 = -(top + bottom) / (top - bottom);
            float m43 = -(farPlane + nearPlane) / (farPlane - nearPlane);
            // Scales the box to the range -1 to 1 on each axis; the translation sits in the fourth
            // row, m41 to m43, to match the row-vector convention.
            return new System.Numerics.Matrix4x4(m11, 0, 0, 0, 0, m22, 0, 0, 0, 0, m33, 0, m41, m42, m43, m44);
        }
    }
}
