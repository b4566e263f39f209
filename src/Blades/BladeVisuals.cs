using UnityEngine;

namespace JalveVio.Blades
{
    /// <summary>
    /// Places the two swords of an equipped pair of twinblades: drawn, one in each hand; sheathed,
    /// on the back. Also measures where a sword points, for BladeDebug's report.
    /// </summary>
    internal static class BladeVisuals
    {
        /// <summary>
        /// The drawn model is the prefab's HandModel under the right hand; its LeftBlade follows
        /// the left hand from now on. The sheathed model is the BackModel at the back joint and is
        /// laid along BackFrame.
        /// </summary>
        internal static void Arrange(VisEquipment equipment, GameObject instance, bool backAttach)
        {
            if (backAttach)
            {
                Transform joint = instance.transform.parent;
                if (BackFrame(equipment, joint, out Vector3 right, out Vector3 up, out Vector3 forward, out Vector3 cross))
                {
                    instance.transform.SetPositionAndRotation(cross, Quaternion.LookRotation(forward, up));
                }
                return;
            }

            Transform left = instance.transform.Find(BladeItems.LeftBlade);
            if (left == null || equipment.m_leftHand == null)
            {
                return;
            }
            // Parented to the item instance, so it goes when the game removes the item, but made
            // to follow the left hand, as GlowFx does with the hand glows.
            FollowTransform follow = left.gameObject.AddComponent<FollowTransform>();
            follow.Target = equipment.m_leftHand;
            follow.Snap();
        }

        /// <summary>
        /// Reads the sword model under a blade holder: the world direction from the grip (the
        /// holder's position) to the tip, the far end of the mesh's longest axis, the normal of its
        /// flat side along the thinnest axis, and the grip-to-tip length. False when the holder has
        /// no mesh.
        /// </summary>
        internal static bool SwordAxes(Transform child, out Vector3 direction, out Vector3 flat, out float length)
        {
            direction = Vector3.zero;
            flat = Vector3.zero;
            length = 0f;
            MeshFilter filter = child.GetComponentInChildren<MeshFilter>(true);
            if (filter == null || filter.sharedMesh == null)
            {
                return false;
            }

            Transform mesh = filter.transform;
            Bounds bounds = filter.sharedMesh.bounds;
            Vector3 size = Vector3.Scale(bounds.size, mesh.lossyScale);
            int longest = 0;
            int thinnest = 0;
            for (int axis = 1; axis < 3; axis++)
            {
                if (Mathf.Abs(size[axis]) > Mathf.Abs(size[longest]))
                    longest = axis;
                if (Mathf.Abs(size[axis]) < Mathf.Abs(size[thinnest]))
                    thinnest = axis;
            }

            Vector3 along = Vector3.zero;
            along[longest] = bounds.extents[longest];
            Vector3 grip = child.position;
            Vector3 end = mesh.TransformPoint(bounds.center + along);
            Vector3 other = mesh.TransformPoint(bounds.center - along);
            // The tip is the end of the blade further from the grip.
            Vector3 tip = Vector3.Distance(end, grip) >= Vector3.Distance(other, grip) ? end : other;
            direction = (tip - grip).normalized;
            Vector3 side = Vector3.zero;
            side[thinnest] = 1f;
            flat = mesh.TransformDirection(side).normalized;
            length = Vector3.Distance(grip, tip);
            return true;
        }

        /// <summary>
        /// The frame the sheathed pair lies in: the character's own right, up and forward, so the
        /// pair lies square on the back whatever the back joint's bone turns, with the swords
        /// crossing at the back joint. False without the character or the joint.
        /// </summary>
        internal static bool BackFrame(VisEquipment equipment, Transform joint, out Vector3 right, out Vector3 up, out Vector3 forward, out Vector3 cross)
        {
            right = Vector3.zero;
            up = Vector3.zero;
            forward = Vector3.zero;
            cross = Vector3.zero;
            if (equipment == null || joint == null)
            {
                return false;
            }

            Transform body = equipment.transform;
            right = body.right;
            up = body.up;
            forward = body.forward;
            cross = joint.position;
            return true;
        }
    }
}
