using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Resolves Revised strikes on the server and settles the cast's energy cost on the machine
    /// with authority over the caster. All state lives in static tables keyed by the caster's body.
    /// </summary>
    internal static class TodoRevised
    {
        /// <summary>
        /// Radius of the stone arc around the stomp point. With a forward of +Z, stone 1 (36°) sits
        /// at about (2.65, 0, 3.64) from the stomp.
        /// </summary>
        private const float StoneRing = 4.5f;

        /// <summary>
        /// A client's aim origin is accepted only within 12 m of the caster's core, which is 144 in
        /// squared distance.
        /// </summary>
        private const float OriginSlack = 12f;

        private const float WindowGrace = 1f;

        /// <summary>
        /// At most three bodies are tried for one strike before it counts as empty.
        /// </summary>
        private const int FitAttempts = 3;

        /// <summary>
        /// Caps the empty-strike log at 12 lines per session; unpaidLogged does the same for unpaid
        /// casts.
        /// </summary>
        private static int emptyStrikesLogged;

        private static int unpaidLogged;

        private static bool walledPickLogged;

        private static bool walledStoneLogged;

        private static bool landingHitLogged;

        // <summary>
        // The stone angles every strike of one cast shares, so the ring the ground shows is the
        // place the strike arrives rather than a fan spun to follow the aim.
        // </summary>
        private static readonly float[] StoneAngles = { 0f, 36f, -36f, 72f, -72f, 108f, -108f, 144f, -144f, 180f };

        private sealed class Window
        {
            internal int Pulled;

            internal float OpenedAt;

            internal Vector3 Forward;

            internal readonly HashSet<CharacterBody> Taken = new HashSet<CharacterBody>();
        }

        private static readonly Dictionary<CharacterBody, Window> windows = new Dictionary<CharacterBody, Window>();

        /// <summary>
        /// False from OwnerOpened until the first landed strike, then true. A body with no entry
        /// was never opened, so FirstLanded does nothing for it.
        /// </summary>
        private static readonly Dictionary<CharacterBody, bool> settled = new Dictionary<CharacterBody, bool>();

        /// <summary>
        /// The nearest living non-boss hostile within reach that is not already taken, not behind a
        /// domain wall and in clear sight of the caster.
        /// </summary>
        internal static CharacterBody PickTarget(
            CharacterBody todo, Vector3 aimOrigin, Vector3 aimDirection, HashSet<CharacterBody> taken)
        {
            if (!todo || aimDirection.sqrMagnitude < 0.0001f)
            {
                return null;
            }

            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
            {
                return null;
            }

            TeamIndex ownTeam = todo.teamComponent ? todo.teamComponent.teamIndex : TeamIndex.None;
            Vector3 origin = todo.corePosition;
            float reach = TodoSurvivor.Costs.RevisedReach;
            CharacterBody chosen = null;
            float chosenSqrDistance = float.MaxValue;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody other = bodies[i];
                if (!other
                    || other == todo
                    || other.isChampion
                    || !other.teamComponent
                    || other.teamComponent.teamIndex == ownTeam
                    || !other.healthComponent
                    || !other.healthComponent.alive
                    || taken != null && taken.Contains(other))
                {
                    continue;
                }

                Vector3 target = other.corePosition;
                float sqrDistance = (target - origin).sqrMagnitude;
                // Squared distances avoid a square root. The cheap range test runs before the wall
                // and sight tests, so those run only for a body that would beat the current pick;
                // at equal distance the first body found is kept.
                if (sqrDistance > reach * reach || sqrDistance >= chosenSqrDistance)
                {
                    continue;
                }

                if (DomainBarrier.Divides(todo, other) != null)
                {
                    ReportWalledPick(other);
                    continue;
                }

                // Sight runs core to core against world geometry only, with triggers ignored.
                if (Physics.Linecast(origin, target, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                chosen = other;
                chosenSqrDistance = sqrDistance;
            }

            return chosen;
        }

        private static void ReportWalledPick(CharacterBody other)
        {
            if (walledPickLogged)
            {
                return;
            }

            walledPickLogged = true;
            Plugin.Log.LogInfo(
                "revised: first body skipped behind a domain wall who=" + other.GetDisplayName()
                + " machine=" + (NetworkServer.active ? "host" : "owner"));
        }

        /// <summary>
        /// Where stone <paramref name="index"/> comes up, with its own angle so the ten are not one
        /// column behind the aim; pinned here so both machines agree on where the strike lands.
        /// </summary>
        internal static Vector3 StonePoint(Vector3 stompPoint, Vector3 forward, int index)
        {
            // Aim pointing straight up or down has no horizontal part, so world forward is used
            // instead.
            Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f)
            {
                flat = Vector3.forward;
            }

            flat.Normalize();
            int angleIndex = Mathf.Clamp(index, 0, StoneAngles.Length - 1);
            return stompPoint + Quaternion.AngleAxis(StoneAngles[angleIndex], Vector3.up) * flat * StoneRing;
        }

        /// <summary>
        /// One strike on the server: picks a body, sets it down at its stone, stuns and hits it.
        /// False when nobody could be moved.
        /// </summary>
        internal static bool ServerStrike(
            CharacterBody todo, Vector3 aimOrigin, Vector3 aimDirection, Vector3 stompPoint, int index)
        {
            if (!NetworkServer.active
                || !todo
                || !todo.healthComponent
                || !todo.healthComponent.alive
                || !todo.GetComponent<TodoBoogieWoogie>())
            {
                return false;
            }

            // Ten angles exist, so indices are held to 0..9. The same clamp applies in StonePoint:
            // an index of 12 would land on the 180° seat.
            index = Mathf.Clamp(index, 0, 9);

            // A zero aim vector would normalize to zero, so the body's own aim or facing stands in
            // for it.
            if (aimDirection.sqrMagnitude < 0.0001f)
            {
                aimDirection = todo.inputBank ? todo.inputBank.aimDirection : todo.transform.forward;
            }

            aimDirection.Normalize();

            // The client's origin is trusted only while it stays within reach of the body; without
            // that bound a modified client could aim from anywhere and pull bodies on the far side
            // of the map, which is the trust the link was built to avoid.
            if ((aimOrigin - todo.corePosition).sqrMagnitude > OriginSlack * OriginSlack)
            {
                aimOrigin = todo.inputBank ? todo.inputBank.aimOrigin : todo.corePosition;
            }

            Vector3 castFoot = JujutsuTeleport.FootOf(todo);
            float castReach = TodoSurvivor.Costs.RevisedReach;
            // A client-sent stomp point farther than reach from the caster's foot is replaced by
            // that foot, bounding it the same way as the aim origin.
            if ((stompPoint - castFoot).sqrMagnitude > castReach * castReach)
            {
                stompPoint = castFoot;
            }

            // Open runs before the cap test, so Pulled counts only the successful strikes of this
            // window. Once it reaches RevisedStrikes, further requests in the same window are
            // refused.
            Window window = Open(todo, index, aimDirection);
            if (window.Pulled >= TodoSurvivor.Costs.RevisedStrikes)
            {
                return false;
            }

            Vector3 point = StonePoint(stompPoint, window.Forward, index);

            // A few bodies are tried in turn: a destination across a domain wall must read as no
            // place, so the body is passed over rather than carried up to stand inside.
            List<CharacterBody> unfit = null;
            CharacterBody target = null;
            for (int attempt = 0; attempt < FitAttempts && !target; attempt++)
            {
                CharacterBody found = PickTarget(todo, aimOrigin, aimDirection, window.Taken);
                if (!found)
                {
                    break;
                }

                // The body goes into Taken before its fit is tested, so the next attempt's
                // PickTarget moves on to the next-nearest body instead of returning this one
                // again.
                window.Taken.Add(found);
                Vector3 foot = JujutsuTeleport.FootOf(found);
                Vector3 standing = JujutsuTeleport.UnblockedPoint(
                    point, found, foot, JujutsuTeleport.Footing.Level, "revised");
                // A returned point equal to the body's own foot counts as no place to set it down.
                // A point on the far side of a domain wall counts the same way, so the body is
                // left where it stands.
                bool wallDivides = standing != foot && DomainBarrier.Divides(todo, standing) != null;
                if (standing == foot || wallDivides)
                {
                    if (wallDivides && !walledStoneLogged)
                    {
                        walledStoneLogged = true;
                        Plugin.Log.LogInfo(
                            "revised: first stone across a domain wall, treated as no place strike="
                            + (index + 1) + " who=" + found.GetDisplayName());
                    }

                    (unfit ?? (unfit = new List<CharacterBody>())).Add(found);
                    continue;
                }

                TodoStoneSync.Order(found, standing, report: false);
                TodoBoogieWoogie.StunClapped(found, todo);
                JujutsuImpact.Surface(
                    standing,
                    Vector3.up,
                    TodoFx.Reach(found, 2.2f),
                    reservation: true);
                LandingHit(todo, found);
                target = found;
            }

            // Unfit bodies are released again, so a later strike, whose stone sits at another
            // angle, may still find a place for them.
            if (unfit != null)
            {
                foreach (CharacterBody body in unfit)
                {
                    window.Taken.Remove(body);
                }
            }

            if (!target)
            {
                if (emptyStrikesLogged < 12)
                {
                    emptyStrikesLogged++;
                    Plugin.Log.LogInfo(unfit == null
                        ? "revised: nobody found strike=" + (index + 1) + " reach="
                            + StatText.Number(castReach)
                            + "m filter=non-boss,in-sight,unpulled"
                        : "revised: nobody moved strike=" + (index + 1) + " stone=" + (index + 1)
                            + " unfit=" + unfit.Count + " why=over-drop-in-wall-or-across-domain-wall");
                }

                return false;
            }

            // Only the first successful strike of a window triggers the cost settlement.
            window.Pulled++;
            if (window.Pulled == 1)
            {
                Landed(todo);
            }

            return true;
        }

        private static void LandingHit(CharacterBody todo, CharacterBody target)
        {
            if (!NetworkServer.active || !todo || !target || !target.healthComponent || !target.healthComponent.alive)
            {
                return;
            }

            float damage = todo.damage * TodoSurvivor.Costs.RevisedLandingCoefficient;
            bool crit = Util.CheckRoll(todo.crit, todo.master);
            GojoDamageUtility.ApplyDamage(
                todo.gameObject,
                target.healthComponent,
                damage,
                Vector3.zero,
                crit,
                1f,
                DamageTypeCombo.GenericSpecial,
                DamageColorIndex.Default,
                TodoFx.Colour,
                default(float?),
                default(float?),
                false);
            if (!landingHitLogged)
            {
                landingHitLogged = true;
                Plugin.Log.LogInfo(
                    "revised: landing hit who=" + target.GetDisplayName() + " "
                    + $"dmg={damage:F0} ({StatText.Percent(TodoSurvivor.Costs.RevisedLandingCoefficient)}) crit={crit} proc=1");
            }
        }

        /// <summary>
        /// On the server, a host with authority over the caster charges the cost here; otherwise
        /// the owning client is told to run its own FirstLanded.
        /// </summary>
        private static void Landed(CharacterBody todo)
        {
            if (Util.HasEffectiveAuthority(todo.gameObject))
            {
                FirstLanded(todo);
            }
            else
            {
                TodoStoneSync.ReportRevisedLanded(todo);
            }
        }

        /// <summary>
        /// Opens the gesture on this machine and forgets whether an earlier cast paid, so the cost
        /// is charged again at this cast's first landed strike.
        /// </summary>
        internal static void OwnerOpened(CharacterBody todo)
        {
            if (!todo)
            {
                return;
            }

            // Sweeping happens before the insert, so the new entry is never swept in the same
            // call.
            Forget(settled);
            settled[todo] = false;
        }

        /// <summary>
        /// Whether the open gesture's cost has already been charged by its first landed strike.
        /// </summary>
        internal static bool OwnerSettled(CharacterBody todo)
        {
            return todo && settled.TryGetValue(todo, out bool paid) && paid;
        }

        /// <summary>
        /// Runs the one price test this machine owes, at the first stone to land.
        /// </summary>
        internal static void FirstLanded(CharacterBody todo)
        {
            // Settled is set before energy is looked at, so a missing controller or a short bar
            // still ends the test. A cast is priced at most once, and an unpaid strike is only
            // logged, never undone.
            if (!todo || !settled.TryGetValue(todo, out bool paid) || paid)
            {
                return;
            }

            settled[todo] = true;
            CursedEnergyController energy = todo.GetComponent<CursedEnergyController>();
            const float StrikeCost = TodoSurvivor.Costs.RevisedEnergy;
            if (!energy)
            {
                return;
            }

            if (energy.CanAfford(StrikeCost))
            {
                energy.TrySpendPriced(StrikeCost);
                return;
            }

            if (unpaidLogged < 12)
            {
                unpaidLogged++;
                Plugin.Log.LogInfo(
                    "revised: first body unpaid price=" + StatText.Number(energy.Price(StrikeCost))
                    + " bar=short");
            }
        }

        /// <summary>
        /// Returns the body's open window while later strikes of the same cast arrive in time;
        /// otherwise opens a new one facing the state's forward, or the flattened aim.
        /// </summary>
        private static Window Open(CharacterBody todo, int index, Vector3 aimDirection)
        {
            // A strike with index 0 always opens a fresh window. Later indices reuse the current
            // one only within 5.35 s of its opening.
            float now = Time.time;
            float open = 5.35f;
            if (windows.TryGetValue(todo, out Window current)
                && index > 0
                && now - current.OpenedAt <= open)
            {
                return current;
            }

            Forget(windows);
            if (!TryStateForward(todo, out Vector3 forward))
            {
                forward = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
            }

            current = new Window { OpenedAt = now, Forward = forward };
            windows[todo] = current;
            return current;
        }

        private static bool TryStateForward(CharacterBody todo, out Vector3 forward)
        {
            forward = Vector3.zero;
            // The state's forward is used only when it is longer than 0.1, as a near-zero vector
            // would give no usable ring direction.
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(todo.gameObject, "Weapon");
            if (weapon
                && weapon.state is TodoRevisedState revised
                && revised.Forward.sqrMagnitude > 0.01f)
            {
                forward = revised.Forward;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The tables' keys are bodies, so a client that simply walks away would leave its cast
        /// there for the life of the session; this sweeps destroyed ones once the table has grown
        /// past a handful.
        /// </summary>
        private static void Forget<T>(Dictionary<CharacterBody, T> table)
        {
            // Sweeping is skipped below eight entries. Destroyed bodies compare false in Unity yet
            // stay as keys, and they are removed after enumeration because removing during the
            // foreach would throw.
            if (table.Count < 8)
            {
                return;
            }

            List<CharacterBody> stale = null;
            foreach (KeyValuePair<CharacterBody, T> pair in table)
            {
                if (!pair.Key)
                {
                    (stale ?? (stale = new List<CharacterBody>())).Add(pair.Key);
                }
            }

            if (stale == null)
            {
                return;
            }

            foreach (CharacterBody body in stale)
            {
                table.Remove(body);
            }
        }
    }
}
