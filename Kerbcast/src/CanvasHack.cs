using System.Reflection;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Hides screen-space canvases from a camera's render by clearing
    /// Canvas.willRenderCanvases for the duration of the pass.
    /// </summary>
    internal sealed class CanvasHack : MonoBehaviour
    {
        /// <summary>
        /// Resolved once by reflection; null when the field is absent, and then both render hooks
        /// do nothing.
        /// </summary>
        private static readonly FieldInfo CanvasHackField =
            typeof(Canvas).GetField("willRenderCanvases", BindingFlags.Static | BindingFlags.NonPublic);

        private object _saved;

        private void OnPreRender()
        {
            if (CanvasHackField == null)
            {
                return;
            }

            // The delegate is saved before clearing, so the post-render hook can restore whatever
            // was subscribed.
            _saved = CanvasHackField.GetValue(null);
            CanvasHackField.SetValue(null, null);
        }

        private void OnPostRender()
        {
            if (CanvasHackField == null)
            {
                return;
            }

            // Restores the saved delegate; this assumes each pre-render is followed by its
            // post-render on the same component.
            CanvasHackField.SetValue(null, _saved);
        }
    }
}
