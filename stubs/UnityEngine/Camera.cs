// Stand-in for the engine's UnityEngine.dll, for building and running the mod here; not the engine.
// Camera: settings, a projection that follows them, and Render() sending the render hooks to
// the camera's components. Rendering draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_all = new List<Camera>();
        private Matrix4x4? m_projection;

        public Camera() { s_all.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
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

        public Rect pixelRect
        {
            get
            {
                Rect r = rect;
                return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight);
            }
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }
        public int pixelWidth => (int)Math.Round(pixelRect.width);
        public int pixelHeight => (int)Math.Round(pixelRect.height);

        /// <summary>Follows field of view, aspect and clip planes unless set; ResetProjectionMatrix returns to that.</summary>
        public Matrix4x4 projectionMatrix
        {
            get => m_projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => m_projection = value;
        }
        public void ResetProjectionMatrix() => m_projection = null;

        /// <summary>World to view space; view space looks down -z, as the engine's is.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
            * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public static Camera main
        {
            get
            {
                foreach (Camera c in s_all)
                    if (c && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        /// <summary>The camera rendering now (inside Render), else null.</summary>
        public static Camera current { get; private set; }

        public static Camera[] allCameras => s_all.FindAll(c => c && c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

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
            depth = other.depth;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            rect = other.rect;
            m_aspect = other.m_aspect;
            m_projection = other.m_projection;
        }

        /// <summary>
        /// Sends OnPreCull, OnPreRender, (draws nothing), OnPostRender to the camera
        /// GameObject's enabled behaviours.
        /// </summary>
        public void Render()
        {
            Camera was = current;
            current = this;
            try
            {
                EngineLoop.SendToObject(gameObject, "OnPreCull");
                EngineLoop.SendToObject(gameObject, "OnPreRender");
                EngineLoop.SendToObject(gameObject, "OnPostRender");
            }
            finally { current = was; }
        }

        internal override void DestroyNow()
        {
            s_all.Remove(this);
            base.DestroyNow();
        }

        internal static void ResetAll()
        {
            s_all.Clear();
            current = null;
        }
    }

    /// <summary>The UI canvas; the mod reads its static willRenderCanvases by reflection.</summary>
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
    }
}
