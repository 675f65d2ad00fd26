/*
 * Two camera components. LayerCamRotator copies NearCamera's rotation before each render and, with
 * UseScaledSpace set, moves to NearCamera's position converted into scaled space while wrapping
 * cull-to-render in SunFlareForLens Begin/End. CanvasHack swaps out Canvas's static
 * willRenderCanvases callback around this camera's render.
 */
using UnityEngine;

namespace Kerbcast
{
    internal sealed class LayerCamRotator : MonoBehaviour
    {
        public Camera NearCamera { get; set; }
        public bool UseScaledSpace { get; set; }

        /// <summary>
        /// Runs before OnPreRender, so the position comes from NearCamera directly rather than from
        /// this transform.
        /// </summary>
        private void OnPreCull()
        {
            if (!UseScaledSpace || NearCamera == null || NearCamera.transform == null)
                return;

            SunFlareForLens.Begin(
                ScaledSpace.LocalToScaledSpace(NearCamera.transform.position),
                NearCamera.transform.forward,
                NearCamera.transform.position);
        }

        private void OnPostRender()
        {
            if (UseScaledSpace)
                SunFlareForLens.End();
        }

        /// <summary>
        /// Closes a Begin whose OnPostRender never ran.
        /// </summary>
        private void OnDestroy()
        {
            if (UseScaledSpace)
                SunFlareForLens.End();
        }

        private void OnPreRender()
        {
            if (NearCamera == null || NearCamera.transform == null)
                return;

            if (UseScaledSpace)
                transform.position = ScaledSpace.LocalToScaledSpace(NearCamera.transform.position);

            transform.rotation = NearCamera.transform.rotation;
        }
    }

    /// Temporarily clears Unity's static willRenderCanvases callbacks while this camera renders.
    internal sealed class CanvasHack : MonoBehaviour
    {
        /// <summary>
        /// Null if the private static field is absent, which makes both hooks no-ops.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CanvasHackField =
            typeof(Canvas).GetField("willRenderCanvases",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

        private object _saved;

        private void OnPreRender()
        {
            if (CanvasHackField == null)
                return;

            _saved = CanvasHackField.GetValue(null);
            // OnPostRender must restore the saved value, or canvas callbacks stay cleared for
            // every camera.
            CanvasHackField.SetValue(null, null);
        }

        private void OnPostRender()
        {
            if (CanvasHackField == null)
                return;

            CanvasHackField.SetValue(null, _saved);
        }
    }
}
