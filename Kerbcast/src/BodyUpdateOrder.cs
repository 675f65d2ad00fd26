using System.Collections.Generic;

namespace Kerbcast
{
    /// The order bodies are updated in, and the match of a rotation table to that order.
    internal static class BodyUpdateOrder
    {
        /// <summary>
        /// Caps the walk up reversed links and the number of bodies visited, so a cycle of reversed
        /// links ends instead of looping or recursing without bound.
        /// </summary>
        const int MaxBodies = 1024;

        /// Follows reversed children down from the sun; the first body without a
        /// reversed child is where the walk starts.
        public static int Root<T>(ref T tree, int sun) where T : IBodyWalk
        {
            int b = sun;
            for (int guard = 0; guard < MaxBodies; guard++) {
                int next = -1;
                for (int i = 0; i < tree.ChildCount(b); i++) {
                    int c = tree.Child(b, i);
                    if (tree.Reversed(c)) { next = c; break; }
                }
                // No reversed child: this body is the start, and the sun itself when none of its
                // children is reversed.
                if (next < 0) {
                    return b;
                }
                b = next;
            }
            return b;
        }

        public static void Walk<T>(ref T tree, int sun, List<int> into) where T : IBodyWalk
        {
            into.Clear();
            Visit(ref tree, Root(ref tree, sun), into);
        }

        static void Visit<T>(ref T tree, int body, List<int> into) where T : IBodyWalk
        {
            if (body < 0 || into.Count >= MaxBodies) {
                return;
            }
            // Preorder: a body comes before its non-reversed children, and a reversed body's
            // parent comes after that whole subtree.
            into.Add(body);
            for (int i = 0; i < tree.ChildCount(body); i++) {
                int c = tree.Child(body, i);
                if (!tree.Reversed(c)) {
                    Visit(ref tree, c, into);
                }
            }
            if (tree.Reversed(body)) {
                Visit(ref tree, tree.Parent(body), into);
            }
        }

        /// Fills a table by body id with the rotation to publish, and says whether it can.
        /// Bodies updated before the inverse body get the previous rotation, all others
        /// the current one; without a previous rotation only a first inverse body can be
        /// matched.
        public static bool Rotations(List<int> order, int inverseBody, DQuat previous,
                                     bool havePrevious, DQuat current, DQuat[] into)
        {
            for (int i = 0; i < into.Length; i++) {
                into[i] = current;
            }
            if (inverseBody < 0) {
                return true;
            }
            // Bodies before this index got updated before the inverse body. Example: order [3, 1,
            // 4, 2] with inverse body 4 gives at = 2, so bodies 3 and 1 get the previous rotation,
            // 4 and 2 the current one.
            int at = order.IndexOf(inverseBody);
            if (at < 0 || (at > 0 && !havePrevious)) {
                return false;
            }
            for (int i = 0; i < at; i++) {
                int body = order[i];
                // Ids outside the table are skipped.
                if (body >= 0 && body < into.Length) {
                    into[body] = previous;
                }
            }
            return true;
        }
    }
}
