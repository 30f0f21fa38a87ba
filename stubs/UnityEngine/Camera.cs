// Stand-in for the engine's cameras (UnityEngine.Camera): a perspective projection worked out from
// the transform, field of view, near plane, viewport rect and target size; nothing is rendered.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.isActiveAndEnabled && camera.CompareTag("MainCamera"));

        /// <summary>The vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        /// <summary>The part of the screen or target texture drawn to, in 0..1 units.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public RenderTexture targetTexture { get; set; }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        /// <summary>Width over height of the area drawn to.</summary>
        internal float aspect
        {
            get
            {
                float width = targetTexture ? targetTexture.width : Screen.width;
                float height = targetTexture ? targetTexture.height : Screen.height;
                float area = height * rect.height;
                return area > 0f ? width * rect.width / area : 1f;
            }
        }

        /// <summary>x and y across the viewport from 0 to 1; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(
                0.5f + local.x / (depth * halfHeight * aspect) * 0.5f,
                0.5f + local.y / (depth * halfHeight) * 0.5f,
                local.z);
        }

        /// <summary>The ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            float halfHeight = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((position.x * 2f - 1f) * halfHeight * aspect, (position.y * 2f - 1f) * halfHeight, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }
}
