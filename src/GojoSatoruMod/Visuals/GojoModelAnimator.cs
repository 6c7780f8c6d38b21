/*
 * TriggerPunch records the blow's timing and finds the hand bone by name under this object. Each
 * LateUpdate then moves that bone from its rest position along the model's forward by a Snap pulse
 * of the elapsed share, and puts it back once the blow ends. Hold pushes the start time forward
 * while it lasts, which freezes the pulse.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // The body model's blows: remembers the one playing and swings that hand's bone forward and back over its duration,
    // furthest at the contact point.
    internal sealed class GojoModelAnimator : MonoBehaviour
    {
        private const float Reach = 0.35f;
        private Transform bone;
        private Vector3 rest;
        private float heldUntil;

        internal bool LeftHand { get; private set; }
        internal int Pose { get; private set; }
        internal float Duration { get; private set; }
        internal float Contact { get; private set; }
        internal bool Skill { get; private set; }
        /// <summary>
        /// Negative infinity makes Playing false before any blow.
        /// </summary>
        internal float StartedAt { get; private set; } = float.NegativeInfinity;
        internal bool Playing => Time.time - StartedAt < Duration;

        internal static GojoModelAnimator Find(CharacterBody body)
        {
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            var animator = model ? model.GetComponentInChildren<GojoModelAnimator>(true) : null;
            // Turns a destroyed component into a true null, so callers can use ?. on the result.
            return animator ? animator : null;
        }

        // duration in seconds; contact is the share of it at which the blow lands.
        internal void TriggerPunch(bool leftHand, float duration, int pose, float contact, bool skill)
        {
            // Restores the previous bone first, so a blow that is cut short leaves no hand offset
            // behind.
            Settle();
            // The 0.01 s floor keeps the division in LateUpdate finite.
            LeftHand = leftHand; Duration = Mathf.Max(0.01f, duration); Pose = pose;
            Contact = Mathf.Clamp01(contact); Skill = skill; StartedAt = Time.time;
            // A depth-first walk by exact name. If no bone is found, the timings are still
            // recorded but nothing moves.
            bone = Search(transform, leftHand ? "mixamorig:LeftHand" : "mixamorig:RightHand");
            if (bone) rest = bone.localPosition;
        }

        // A hit-stop: the pose stands still for `seconds`.
        internal void Hold(float seconds) => heldUntil = Mathf.Max(heldUntil, Time.time + seconds);

        private void LateUpdate()
        {
            // While held, the start time advances with the frame time, so elapsed time stands
            // still and the blow ends later by the held time.
            if (Time.time < heldUntil) StartedAt += Time.deltaTime;
            if (!bone) return;
            if (!Playing) { Settle(); return; }
            var swing = JujutsuEase.Snap((Time.time - StartedAt) / Duration, Contact);
            var parent = bone.parent;
            var forward = parent ? parent.InverseTransformDirection(transform.forward) : transform.forward;
            // The offset follows the model's height scale, divided by the parent's so it is in the
            // bone's local units. With both scales at 2 and swing 1, the offset is 0.35 locally
            // and 0.7 in the world.
            bone.localPosition = rest + forward * (Reach * swing * transform.lossyScale.y / (parent ? parent.lossyScale.y : 1f));
        }

        private void Settle()
        {
            if (bone) bone.localPosition = rest;
            bone = null;
        }

        private static Transform Search(Transform under, string name)
        {
            if (under.name == name) return under;
            for (var i = 0; i < under.childCount; i++)
            {
                var found = Search(under.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }
    }
}
