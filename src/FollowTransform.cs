/*
 * Moves this object onto its target's world position and rotation each LateUpdate or on Snap,
 * doing nothing without a target.
 */
using UnityEngine;

namespace JalveVio
{
    internal sealed class FollowTransform : MonoBehaviour
    {
        internal Transform Target;

        internal void Snap()
        {
            if (Target != null)
            {
                transform.SetPositionAndRotation(Target.position, Target.rotation);
            }
        }

        private void LateUpdate()
        {
            Snap();
        }
    }
}
