using UnityEngine;

namespace Kerbcast
{
    /// The vertical orientation of the frame handed to the encoder.
    internal static class CaptureOrientation
    {
        /// Askable only from the main thread — SystemInfo queries the live device.
        internal static bool NeedsReadbackFlip => !SystemInfo.graphicsUVStartsAtTop;

        /// Flips a render target's rows in place through a temporary texture, when the
        /// device needs it.
        internal static void ApplyReadbackFlip(RenderTexture rt)
        {
            if (rt == null || !NeedsReadbackFlip) {
                return;
            }
            // The temporary copies rt's descriptor, so the rows land back at the same size and
            // format.
            var temp = RenderTexture.GetTemporary(rt.descriptor);
            // Scale -1 with offset 1 maps v to 1 - v, flipping the rows; the copy goes through a
            // temporary because rt is both source and target.
            Graphics.Blit(rt, temp, new Vector2(1f, -1f), new Vector2(0f, 1f));
            Graphics.Blit(temp, rt);
            RenderTexture.ReleaseTemporary(temp);
        }
    }
}
