// Stand-in for the Kinematic Character Controller (KinematicCharacterController) used by Risk of Rain 2, written for
// this project. Not the library's code. The body's transform sits at the capsule centre.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        private float ungroundUntil = float.NegativeInfinity;

        internal bool Ungrounding => Time.time < ungroundUntil;

        private void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>();
        }

        /// <summary>
        /// bypassInterpolation is ignored here and the position is set at once, unlike the library,
        /// which uses it for interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        public void ForceUnground(float time = 0.1f) => ungroundUntil = Mathf.Max(ungroundUntil, Time.time + time);

        public bool MustUnground() => Ungrounding;
    }
}
