using System;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Stamps the encoded UT stripe onto the final frame texture: a start pattern
    /// followed by round(UT*1000), MSB first, as black and white blocks along the
    /// bottom edge.
    /// </summary>
    internal sealed class CommandCameraUtStripe : IDisposable
    {
        /// <summary>Each block covers this many pixels of the bottom edge.</summary>
        internal const int BlockPx = 8;

        /// <summary>Blocks carrying the UT value.</summary>
        private const int UtStripeBits = 48;

        /// <summary>
        /// Four pattern blocks precede the 48 value bits. That makes 52 blocks of 8 px, so the
        /// stripe spans 416 px of the bottom edge.
        /// </summary>
        private static readonly bool[] StartPattern = { true, false, true, false };

        private readonly Material _mat;

        private CommandCameraUtStripe(Material mat)
        {
            _mat = mat;
        }

        /// <summary>One stamper per Command Camera flight; null only if the shader is missing.</summary>
        public static CommandCameraUtStripe Create(uint flightId)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                Debug.LogWarning(
                    "[Kerbcast][CMDCAM] cam=" + flightId +
                    " UT stripe off: Hidden/Internal-Colored not found");
                return null;
            }
            Material mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Blend One/Zero overwrites the pixels outright, so the stripe colours are exact
            // whatever lies underneath.
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // With no depth write and ZTest Always, the frame's depth never hides the blocks and
            // the blocks never alter it.
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            Debug.Log(
                "[Kerbcast][CMDCAM] cam=" + flightId + " UT stripe on: " + StartPattern.Length + "+" + UtStripeBits +
                " blocks of " + BlockPx + "px along the bottom edge, round(UT*1000) MSB first");
            return new CommandCameraUtStripe(mat);
        }

        /// <summary>Paints the stripe into the target texture.</summary>
        /// <remarks>Pixel Y is in GL bottom-up space; the blocks are anchored at y = 0.</remarks>
        public void Draw(RenderTexture target, double ut)
        {
            if (target == null || _mat == null) return;
            ulong value = CommandCameraMath.UtStripeValue(ut);
            // The previous active texture is restored in the finally block, even if drawing
            // throws.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            try
            {
                _mat.SetPass(0);
                GL.PushMatrix();
                // One unit per pixel with the origin at the bottom-left, so blocks are placed in
                // pixel coordinates.
                GL.LoadPixelMatrix(0f, target.width, 0f, target.height);
                GL.Begin(GL.QUADS);
                int idx = 0;
                // idx runs on across both loops, so the value's first bit is block 4, starting at
                // x = 32.
                for (int i = 0; i < StartPattern.Length; i++) Block(idx++, StartPattern[i]);
                for (int bit = 0; bit < UtStripeBits; bit++)
                    Block(idx++, Kerbcast.CommandCameraMath.UtStripeBit(value, bit));
                GL.End();
                GL.PopMatrix();
            }
            finally { RenderTexture.active = previous; }
        }

        private static void Block(int index, bool on)
        {
            GL.Color(on ? Color.white : Color.black);
            float x = index * BlockPx;
            GL.Vertex3(x, 0f, 0f);
            GL.Vertex3(x + BlockPx, 0f, 0f);
            GL.Vertex3(x + BlockPx, BlockPx, 0f);
            GL.Vertex3(x, BlockPx, 0f);
        }

        public void Dispose()
        {
            // The material is HideAndDontSave, so scene unloads never free it; it has to be
            // destroyed here.
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
        }
    }
}
