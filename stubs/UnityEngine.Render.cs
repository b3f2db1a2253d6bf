// Stand-in for Unity's cameras, renderers, lights, textures, animators and physics raycasts
// (UnityEngine). Nothing is drawn: projections, bounds and ray hits are computed.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool created { get; private set; } = true;

        public void Release() => created = false;
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public RenderTexture targetTexture;

        // The camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera");

        public int pixelWidth => targetTexture != null ? targetTexture.width : Engine.ScreenWidth;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Engine.ScreenHeight;

        private float TanHalfFov => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Perspective projection; z is the depth along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float aspect = pixelWidth / (float)pixelHeight;
            float nx = local.x / (local.z * TanHalfFov * aspect);
            float ny = local.y / (local.z * TanHalfFov);
            return new Vector3((nx * 0.5f + 0.5f) * pixelWidth, (ny * 0.5f + 0.5f) * pixelHeight, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float aspect = pixelWidth / (float)pixelHeight;
            float nx = position.x / pixelWidth * 2f - 1f;
            float ny = position.y / pixelHeight * 2f - 1f;
            var direction = transform.rotation * new Vector3(nx * TanHalfFov * aspect, ny * TanHalfFov, 1f);
            return new Ray(transform.position, direction);
        }
    }

    public class Material : Object
    {
        public int renderQueue = 2000;

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            renderQueue = source.renderQueue;
        }
    }

    public class Renderer : Component
    {
        // The drawn box in local space; the host sets it.
        public Vector3 size = Vector3.one;
        public Material[] sharedMaterials = { new Material() };
        private Material[] instanced;
        private Renderer instancedFor;

        // The first read hands this renderer its own copies, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!ReferenceEquals(instancedFor, this))
                {
                    instanced = sharedMaterials.Select(m => m != null ? new Material(m) : null).ToArray();
                    instancedFor = this;
                }
                return instanced;
            }
        }

        public Bounds bounds
        {
            get
            {
                var half = size * 0.5f;
                var result = new Bounds(transform.TransformPoint(-half), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    result.Encapsulate(new Bounds(transform.TransformPoint(corner), Vector3.zero));
                }
                return result;
            }
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f;
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public class Animator : Behaviour
    {
        public string CurrentState { get; private set; } = string.Empty;
        public string LastTrigger { get; private set; } = string.Empty;

        public void Rebind() => CurrentState = string.Empty;

        /// <summary>
        /// Unity's Animator.Update advances the animator's state machine by deltaTime, but this
        /// stub's empty body does nothing, so no time-driven transition ever happens here.
        /// </summary>
        public void Update(float deltaTime)
        {
        }

        public void Play(string stateName, int layer, float normalizedTime) => CurrentState = stateName;

        public void SetTrigger(string name) => LastTrigger = name;
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        // The nearest box collider on an active object whose layer is in the mask.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            // Only BoxCollider components are tested here, while Unity's Physics.Raycast hits
            // every collider type, such as sphere, capsule and mesh colliders.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0)
                    continue;
                // The ray in the box's local space keeps the world distance as its parameter.
                var origin = box.transform.InverseTransformPoint(ray.origin);
                var step = box.transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
                if (!Slab(origin, step, box.center - box.size * 0.5f, box.center + box.size * 0.5f, out float distance))
                    continue;
                if (distance > maxDistance || found && distance >= hitInfo.distance)
                    continue;
                hitInfo = new RaycastHit { collider = box, point = ray.GetPoint(distance), distance = distance };
                found = true;
            }
            return found;
        }

        private static bool Slab(Vector3 origin, Vector3 step, Vector3 min, Vector3 max, out float enter)
        {
            // Because near starts at 0, a ray whose origin lies inside a box hits it at distance
            // 0; Unity's Physics.Raycast does not detect a collider that contains the ray's
            // origin.
            float near = 0f, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { step.x, step.y, step.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis])
                    {
                        enter = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            enter = near;
            return near <= far;
        }
    }
}
