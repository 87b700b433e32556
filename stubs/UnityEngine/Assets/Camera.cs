using System;

namespace UnityEngine
{
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4,
    }

    /// <summary>
    /// A perspective camera. Nothing is rendered; the matrices are real: worldToCameraMatrix comes from the
    /// transform's position and rotation (OpenGL convention, the camera looks down -Z in camera space) and
    /// projectionMatrix from fieldOfView/aspect/clip planes, unless a matrix was assigned explicitly.
    /// </summary>
    public class Camera : Behaviour
    {
        private bool m_HasCustomProjection;
        private Matrix4x4 m_Projection;
        private bool m_HasCustomView;
        private Matrix4x4 m_View;
        private float m_Aspect = -1F;

        public float fieldOfView { get; set; } = 60F;
        public float nearClipPlane { get; set; } = 0.3F;
        public float farClipPlane { get; set; } = 1000F;
        public DepthTextureMode depthTextureMode { get; set; }

        /// <summary>Screen.width / Screen.height unless assigned (ResetAspect goes back to that).</summary>
        public float aspect
        {
            get { return m_Aspect > 0F ? m_Aspect : (float)Screen.width / Screen.height; }
            set { m_Aspect = value; }
        }

        public void ResetAspect() { m_Aspect = -1F; }

        /// <summary>The first enabled camera on an active GameObject (in the scene registry's order), or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (!ReferenceEquals(c, null) && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_HasCustomProjection) return m_Projection;
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set
            {
                m_Projection = value;
                m_HasCustomProjection = true;
            }
        }

        public void ResetProjectionMatrix() { m_HasCustomProjection = false; }

        /// <summary>World to camera space: the inverse of the transform's position/rotation, then Z flipped.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_HasCustomView) return m_View;
                return Matrix4x4.Scale(new Vector3(1F, 1F, -1F)) * Matrix4x4.Inverse(Pose());
            }
            set
            {
                m_View = value;
                m_HasCustomView = true;
            }
        }

        public void ResetWorldToCameraMatrix() { m_HasCustomView = false; }

        public Matrix4x4 cameraToWorldMatrix { get { return Matrix4x4.Inverse(worldToCameraMatrix); } }

        private Matrix4x4 Pose()
        {
            Transform t = transform;
            if (ReferenceEquals(t, null)) return Matrix4x4.identity;
            return Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
        }

        /// <summary>Viewport space: (0,0) bottom-left, (1,1) top-right; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Matrix4x4 view = worldToCameraMatrix;
            Vector3 camPos = view.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(camPos.x, camPos.y, camPos.z, 1F);
            if (clip.w == 0F) return new Vector3(0.5F, 0.5F, -camPos.z);
            return new Vector3((clip.x / clip.w + 1F) * 0.5F, (clip.y / clip.w + 1F) * 0.5F, -camPos.z);
        }

        /// <summary>Ray from the near plane through the viewport point (pos.z is ignored).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Matrix4x4 clipToWorld = Matrix4x4.Inverse(projectionMatrix * worldToCameraMatrix);
            float x = pos.x * 2F - 1F;
            float y = pos.y * 2F - 1F;
            Vector3 near = clipToWorld.MultiplyPoint(new Vector3(x, y, -1F));
            Vector3 far = clipToWorld.MultiplyPoint(new Vector3(x, y, 1F));
            return new Ray(near, far - near);
        }
    }

    /// <summary>Low-level graphics helpers. This stand-in follows OpenGL conventions (depth -1..1, no flip).</summary>
    public static class GL
    {
        /// <summary>With OpenGL conventions the projection matrix is already what the GPU uses, so it is returned unchanged.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            return proj;
        }
    }
}
