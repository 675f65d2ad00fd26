// Stand-in for the engine's UnityEngine.dll, for building and running the mod here; not the engine.
// Camera: settings, a projection that follows them, and Render() sending the render hooks to
// the camera's components. Rendering draws nothing.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        /// <summary>Normalised viewport rect on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        private float? m_aspect;
        public float aspect
        {
            get => m_aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_aspect = value;
        }

        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public int pixelWidth => (int)Math.Round(rect.width * TargetWidth);
        public int pixelHeight => (int)Math.Round(rect.height * TargetHeight);

        /// <summary>Follows field of view, aspect and clip planes.</summary>
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public static Camera main => Array.Find(allCameras, c => c.gameObject.tag == "MainCamera");

        /// <summary>The enabled cameras on active GameObjects, oldest first.</summary>
        public static Camera[] allCameras => Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled);

        /// <summary>Copies pose and every setting of another camera (the name too, as the engine does).</summary>
        public void CopyFrom(Camera other)
        {
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            name = other.name;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            rect = other.rect;
            m_aspect = other.m_aspect;
        }

        /// <summary>
        /// Sends OnPreCull, OnPreRender, (draws nothing), OnPostRender to the camera
        /// GameObject's enabled behaviours.
        /// </summary>
        public void Render()
        {
            EngineLoop.SendToObject(gameObject, "OnPreCull");
            EngineLoop.SendToObject(gameObject, "OnPreRender");
            EngineLoop.SendToObject(gameObject, "OnPostRender");
        }
    }

    /// <summary>The UI canvas; the mod reads its static willRenderCanvases by reflection.</summary>
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
    }
}
