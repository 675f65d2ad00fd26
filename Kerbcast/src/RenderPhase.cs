/*
 * Lists the render phases, with Count declared last so that its value, six, equals the number of
 * phases.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Kerbcast
{
    enum RenderPhase { Galaxy, Scaled, Far, Near, Blit, Readback, Count }
}
