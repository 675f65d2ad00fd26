/*
 * Before each render, copies NearCamera's rotation onto this object and, when UseScaledSpace is
 * set, moves it to the near camera's position converted to scaled space; does nothing without a
 * near camera.
 */
using UnityEngine;

namespace Kerbcast
{
    internal sealed class LayerCamRotator : MonoBehaviour
    {
        public Camera NearCamera { get; set; }
        public bool UseScaledSpace { get; set; }

        private void OnPreRender()
        {
            if (NearCamera == null || NearCamera.transform == null)
            {
                return;
            }

            if (UseScaledSpace)
            {
                transform.position = ScaledSpace.LocalToScaledSpace(NearCamera.transform.position);
            }

            transform.rotation = NearCamera.transform.rotation;
        }
    }
}
