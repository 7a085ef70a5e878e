// Stand-in for the engine's lights and cameras: plain data with simple projection math, nothing is lit or rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Depth = 3
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // The enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                {
                    if (!cam.isActiveAndEnabled) continue;
                    if (cam.CompareTag("MainCamera")) return cam;
                    if (first == null) first = cam;
                }
                // Unity returns null when no enabled camera carries the MainCamera tag; this stub
                // falls back to the first enabled camera instead.
                return first;
            }
        }

        public void CopyFrom(Camera other)
        {
            if (!other) return;
            fieldOfView = other.fieldOfView;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Ray ViewportPointToRay(Vector3 position)
        {
            var local = new Vector3((2f * position.x - 1f) * TanHalf * aspect, (2f * position.y - 1f) * TanHalf, 1f);
            return new Ray(transform.position, (transform.rotation * local).normalized);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var local = new Vector3((2f * position.x - 1f) * TanHalf * aspect * position.z, (2f * position.y - 1f) * TanHalf * position.z, position.z);
            return transform.position + transform.rotation * local;
        }
    }
}
