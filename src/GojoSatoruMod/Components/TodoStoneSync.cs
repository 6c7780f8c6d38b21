/*
 * Carries a Boogie Woogie-style swap ability's events between machines using R2API network
 * messages, plus local logging and portal effects for each move. Senders choose the direction from
 * NetworkServer.active: a client sends to the server, and the server sends to the clients. Many
 * server receivers relay the message on to the clients with a relayed or fromServer flag set, so
 * the host can skip its own echo. Bodies travel as NetworkInstanceId through Identify and come
 * back through Resolve, with Invalid meaning none. A move is written only on the machine with
 * effective authority over the body, and every other machine just shows the portals.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace GojoSatoruMod.Components
{
    internal static class TodoStoneSync
    {
        /// <summary>
        /// Minimum seconds between two plays of the best-friend line on one machine. For example,
        /// after a play at t=10, calls before t=16 do nothing.
        /// </summary>
        internal const float FriendLineInterval = 6f;
        /// <summary>
        /// Starting far in the past makes the first call pass the interval check, because Time.time
        /// minus -1000 is at least 1000, well over 6.
        /// </summary>
        static float lastFriendLineAt = -1000f;

        /// <summary>
        /// Registers all ten message types, which must happen on every machine before any of them
        /// is sent or received. The scene hook zeroes the move and landing log counters, so each
        /// stage logs up to 12 of each again.
        /// </summary>
        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<TodoStoneMessage>();
            NetworkingAPI.RegisterMessageType<TodoClapMessage>();
            NetworkingAPI.RegisterMessageType<TodoMoveMessage>();
            NetworkingAPI.RegisterMessageType<TodoCatchMessage>();
            NetworkingAPI.RegisterMessageType<TodoRhythmMessage>();
            NetworkingAPI.RegisterMessageType<TodoFriendMessage>();
            NetworkingAPI.RegisterMessageType<TodoPerfectMessage>();
            NetworkingAPI.RegisterMessageType<TodoStoneHitMessage>();
            NetworkingAPI.RegisterMessageType<TodoRevisedMessage>();
            NetworkingAPI.RegisterMessageType<TodoRevisedLandedMessage>();
            SceneManager.activeSceneChanged += (went, arrived) =>
            {
                reported = 0;
                landings = 0;
            };
        }

        internal static void Befriend(Vector3 at)
        {
            // The timestamp moves only when the line actually plays, so calls inside the window
            // are dropped, not queued.
            if (Time.time - lastFriendLineAt < FriendLineInterval) return;
            lastFriendLineAt = Time.time;
            // The caller's machine always hears the line first. Forwarding happens only from the
            // server, so a client's call stays local.
            TodoAssets.PlayBestFriend(at);

            // Only the server passes the line on to the clients.
            if (!NetworkServer.active) return;
            JujutsuDiagnostics.Sent("todo-friend");
            new TodoFriendMessage(at).Send(NetworkDestination.Clients);
        }

        internal static void ReportRhythm(CharacterBody owner, bool clapped)
        {
            if (!owner || !owner.networkIdentity) return;
            JujutsuDiagnostics.Sent("todo-rhythm");
            new TodoRhythmMessage(owner.networkIdentity.netId, clapped).Send(NetworkDestination.Server);
        }

        /// <summary>
        /// Packs the clap's two partners and the gut-punch target as network ids for the server,
        /// whose emitter performs the clap through PerformForClient. Any null or unidentified body
        /// becomes Invalid and resolves back to null there.
        /// </summary>
        internal static void RequestClap(
            CharacterBody owner, CharacterBody nearBody, bool nearIsStone,
            CharacterBody farBody, bool farIsStone, Vector3 stoneAt, bool stoneKnown, bool lands, bool sweeps,
            bool gutPunch, CharacterBody gutPunchTarget)
        {
            if (!owner || !owner.networkIdentity) return;
            new TodoClapMessage(
                owner.networkIdentity.netId, Identify(nearBody), nearIsStone,
                Identify(farBody), farIsStone, stoneAt, stoneKnown, lands, sweeps,
                gutPunch, Identify(gutPunch ? gutPunchTarget : null)).Send(NetworkDestination.Server);
            JujutsuDiagnostics.Sent("todo-clap");
        }

        internal static void ReportPerfect(CharacterBody owner)
        {
            // Only a pure client sends this, so on the server the call does nothing.
            if (NetworkServer.active || !owner || !owner.networkIdentity) return;
            JujutsuDiagnostics.Sent("todo-perfect");
            new TodoPerfectMessage(owner.networkIdentity.netId).Send(NetworkDestination.Server);
        }

        /// The emitter only ever tests against its own position, which a remote
        /// catcher never reaches. The world is shared, so either machine may say so.
        internal static void ReportStoneHit(CharacterBody owner, CharacterBody enemy)
        {
            if (!owner || !owner.networkIdentity || !enemy) return;
            // The owner's own machine resolves its hits through the emitter. A second,
            // faster path from the same machine turns every catch into two releases
            // racing: one stone closes, the other targets an object that no longer exists.
            if (Util.HasEffectiveAuthority(owner.gameObject)) return;
            JujutsuDiagnostics.Sent("todo-stone-hit");
            // fromServer records who sent the hit, so the host can ignore its own broadcast when
            // it comes back to it.
            new TodoStoneHitMessage(owner.networkIdentity.netId, Identify(enemy), NetworkServer.active)
                .Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);
        }

        /// <summary>
        /// On the server the strike runs at once, and a client asks the server to run it. The
        /// identity check comes after the server branch because the direct call needs no network
        /// id.
        /// </summary>
        internal static void RequestRevisedStrike(CharacterBody owner, Vector3 aimOrigin, Vector3 aimDirection, Vector3 stompPoint, int index)
        {
            if (!owner) return;
            if (NetworkServer.active) { TodoRevised.ServerStrike(owner, aimOrigin, aimDirection, stompPoint, index); return; }
            if (!owner.networkIdentity) return;
            JujutsuDiagnostics.Sent("todo-revised");
            new TodoRevisedMessage(owner.networkIdentity.netId, aimOrigin, aimDirection, stompPoint, index).Send(NetworkDestination.Server);
        }

        internal static void ReportRevisedLanded(CharacterBody owner)
        {
            if (!owner || !owner.networkIdentity || !NetworkServer.active) return;
            if (Util.HasEffectiveAuthority(owner.gameObject)) { TodoRevised.FirstLanded(owner); return; }
            JujutsuDiagnostics.Sent("todo-revised-landed");
            new TodoRevisedLandedMessage(owner.networkIdentity.netId).Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// A zero launch means no momentum is written, only the position.
        /// </summary>
        internal static void Order(CharacterBody target, Vector3 destination, bool report = true) { Order(target, destination, report, Vector3.zero); }

        /// The catch carries the cast's outbound velocity in. `Apply` writes it on the
        /// machine that has authority over the target.
        internal static void Order(CharacterBody target, Vector3 destination, bool report, Vector3 launch)
        {
            if (!target) return;
            // Used only for logging. For example, a launch of (3,4,0) gives " launch=5.0m/s", and
            // a zero launch adds nothing.
            string how = launch == Vector3.zero ? string.Empty : $" launch={launch.magnitude:F1}m/s";
            // The catcher's own machine writes the rest, momentum included.
            if (Util.HasEffectiveAuthority(target.gameObject))
            {
                if (report) Report(target, destination, "via=local" + how);
                Apply(target, destination, launch);
                return;
            }
            // From here the move travels as a message, which needs the target's network id. Sent
            // from a client, it reaches the server, which applies or announces it and then relays
            // it to the clients. Sent from the server, relayed is true, so clients do not bounce
            // it back.
            if (!target.networkIdentity) return;
            if (report) Report(target, destination, "via=owner" + how);
            var move = new TodoMoveMessage(target.networkIdentity.netId, destination, false, NetworkServer.active, launch);
            JujutsuDiagnostics.Sent("todo-move");
            move.Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);
        }

        internal static void OrderStone(CharacterBody owner, Vector3 destination)
        {
            if (!owner || !owner.networkIdentity) return;
            // Only its owner ever requests this, and it is the server's copy
            // that counts, so ask it and let the broadcast do the visit.
            var move = new TodoMoveMessage(owner.networkIdentity.netId, destination, true, NetworkServer.active);
            JujutsuDiagnostics.Sent("todo-move");
            move.Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);
        }

        internal static void OrderCatch(CharacterBody owner, CharacterBody catcher, Vector3 at, Vector3 launch)
        {
            // Server only. Clients replay the catch on the owner's emitter, and the server ignores
            // its own copy if it comes back.
            if (!NetworkServer.active || !owner || !owner.networkIdentity) return;
            JujutsuDiagnostics.Sent("todo-catch");
            new TodoCatchMessage(owner.networkIdentity.netId, Identify(catcher), at, launch).Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Caps the move log at 12 lines per scene, so repeated claps cannot flood the log.
        /// </summary>
        static int reported;

        /// <summary>
        /// Logs one move with the distance still to go, measured from the target's feet to the
        /// destination, and whether this machine holds authority.
        /// </summary>
        static void Report(CharacterBody target, Vector3 destination, string what)
        {
            if (reported >= 12) return;
            reported++;
            Plugin.Log.LogInfo(
                $"clap: move who={target.GetDisplayName()} to={destination:F1} {what} "
                + $"dist={Vector3.Distance(JujutsuTeleport.FootOf(target), destination):F1}m "
                + $"server={NetworkServer.active} "
                + $"authorityHere={Util.HasEffectiveAuthority(target.gameObject)}");
        }

        /// <summary>
        /// A plain reposition with no momentum.
        /// </summary>
        internal static void Apply(CharacterBody target, Vector3 destination)
        {
            Apply(target, destination, Vector3.zero);
        }

        /// <summary>
        /// Writes the move on this machine. The motor is used when present, with rootMotion zeroed
        /// so any queued root motion does not push the body after the jump. Without a motor, the
        /// transform is set directly. Pins are reanchored only on the server, then the landing is
        /// logged and portals are shown from the old foot position.
        /// </summary>
        internal static void Apply(CharacterBody target, Vector3 destination, Vector3 launch)
        {
            if (!target) return;
            Vector3 was = JujutsuTeleport.FootOf(target);
            // The motor position is taken from the destination through JujutsuTeleport.MotorPoint,
            // so the motor's position and the foot point are not assumed to be the same.
            Vector3 motor = JujutsuTeleport.MotorPoint(target, destination);

            if (target.characterMotor && target.characterMotor.Motor)
            {
                target.characterMotor.Motor.SetPosition(motor);
                target.characterMotor.rootMotion = Vector3.zero;
                // Only the catch passes one.
                if (launch != Vector3.zero)
                {
                    // A launch longer than CatchMaxEntry keeps its direction but is cut to that
                    // length.
                    target.characterMotor.velocity = Vector3.ClampMagnitude(launch, CatchMaxEntry);
                    // Ungrounding lets the motor keep the written velocity, so the body is not
                    // held to the floor it landed on.
                    target.characterMotor.Motor.ForceUnground();
                }
            }
            else
            {
                target.transform.position = motor;
            }

            if (NetworkServer.active) Reanchor(target);
            Landed(target, destination);
            Announce(target, was, destination);
        }

        /// The cast's outbound speed, handed on the catch, is clamped to this.
        const float CatchMaxEntry = TodoBoogieWoogie.MostCarriedSpeed;

        /// Everything pinned to the body is told where the body went.
        static void Reanchor(CharacterBody target)
        {
            var pins = target.GetComponents<IJujutsuPin>();
            if (pins == null || pins.Length == 0) return;
            foreach (var pin in pins) pin.Reanchor();
            if (reanchorLogged) return;
            reanchorLogged = true;
            Plugin.Log.LogInfo($"clap: reanchor who={target.GetDisplayName()} pins={pins.Length} at={target.transform.position:F1}");
        }

        static bool reanchorLogged;
        static int landings;
        /// <summary>
        /// The probes start this far above the feet, so a floor just below or at the feet is still
        /// found.
        /// </summary>
        const float ProbeSky = 3f;
        /// <summary>
        /// The downward ray is ProbeReach + ProbeSky long, which covers 200 m below the feet.
        /// </summary>
        const float ProbeReach = 200f;

        /// Where feet landed against where was asked, and what physics says is around.
        static void Landed(CharacterBody target, Vector3 asked)
        {
            if (landings >= 12 || !target) return;
            landings++;
            Vector3 feet = JujutsuTeleport.FootOf(target);
            Vector3 sky = feet + Vector3.up * ProbeSky;
            string floor = Physics.Raycast(sky, Vector3.down, out RaycastHit below, ProbeReach + ProbeSky,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? $"aboveFloor={feet.y - below.point.y:F2}m"
                : $"floor=none within={ProbeReach:F0}m";
            // The upward ray spans only ProbeSky from the sky point, so a roof is reported only
            // within 6 m of the feet. Adding ProbeSky turns the hit distance into height above the
            // feet, so a hit at 1.2 m reads roof=4.2m.
            string roof = Physics.Raycast(sky, Vector3.up, out RaycastHit above, ProbeSky,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? $" roof={above.distance + ProbeSky:F1}m"
                : " roof=none";
            Plugin.Log.LogInfo($"clap: landing who={target.GetDisplayName()} asked={asked:F2} "
                + $"feet={feet:F2} dy={feet.y - asked.y:F2}m "
                + $"baseUnderTransform={target.transform.position.y - feet.y:F2}m "
                + floor + roof);
        }

        /// Portals belong to the lad who stepped through, not to whoever is
        /// looking at him.
        internal static void Announce(CharacterBody target, Vector3 was, Vector3 destination)
        {
            // A squared distance under 0.04 means a move shorter than 0.2 m, which shows no
            // portals.
            if (!target || (was - destination).sqrMagnitude < 0.04f) return;
            bool local = TodoFx.IsLocalPlayer(target);
            float scale = TodoFx.Reach(target, 3f * 1.7f);
            TodoFx.Portal(was, destination, false, scale, local);
            TodoFx.Portal(destination, was, true, scale, local);
        }

        /// <summary>
        /// Turns a body into its wire form. Null bodies and bodies without a network identity
        /// become NetworkInstanceId.Invalid.
        /// </summary>
        internal static NetworkInstanceId Identify(CharacterBody body)
        {
            return body && body.networkIdentity ? body.networkIdentity.netId : NetworkInstanceId.Invalid;
        }

        /// <summary>
        /// The inverse of Identify. It returns null for Invalid, for an id with no object on this
        /// machine, or for an object without a CharacterBody.
        /// </summary>
        internal static CharacterBody Resolve(NetworkInstanceId id)
        {
            if (id == NetworkInstanceId.Invalid) return null;
            var go = Util.FindNetworkObject(id);
            return go ? go.GetComponent<CharacterBody>() : null;
        }

        internal static void Broadcast(CharacterBody thrower, Vector3 origin, Vector3 destination)
        {
            if (!thrower || !thrower.networkIdentity) return;
            var message = new TodoStoneMessage(thrower.networkIdentity.netId, origin, destination, NetworkServer.active);
            JujutsuDiagnostics.Sent("todo-stone");
            // Pin and move are the same figure: a pin built after this message arrives
            // has to start from where the stone actually is, not from where it was made.
            JujutsuDiagnostics.Sent("todo-move");
            message.Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);
        }

        /// <summary>
        /// Rebuilds a stone that another machine threw. The owner must resolve here, and the
        /// machine with authority over the owner is skipped. The new ball is handed to the owner's
        /// emitter when it has one.
        /// </summary>
        internal static void Receive(NetworkInstanceId owner, Vector3 origin, Vector3 destination)
        {
            GameObject host = Util.FindNetworkObject(owner);
            CharacterBody body = host ? host.GetComponent<CharacterBody>() : null;
            if (!body) return;
            // The owner's machine already proved this ball on its emitter; a
            // second copy here would strike every enemy at the destination.
            if (Util.HasEffectiveAuthority(body.gameObject)) return;
            GameObject ball = TodoBoogieWoogie.Build(body, origin, destination);
            if (body.GetComponent<TodoBoogieWoogie>() is { } emitter) emitter.AdoptStone(ball);
        }
    }

    /// <summary>
    /// Client-to-server notice of a clap or a landed hit for the owner's rhythm. Like every message
    /// here, it has an empty constructor for R2API to build it before Deserialize, and Deserialize
    /// reads fields in exactly the order Serialize writes them.
    /// </summary>
    public sealed class TodoRhythmMessage : INetMessage
    {
        NetworkInstanceId owner;
        bool clapped;

        public TodoRhythmMessage() { }
        public TodoRhythmMessage(NetworkInstanceId owner, bool clapped)
        {
            this.owner = owner;
            this.clapped = clapped;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(clapped);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
            clapped = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-rhythm RECEIVED");
            // Only the server keeps the rhythm. A copy that reaches a client does nothing.
            if (!NetworkServer.active) return;
            var body = TodoStoneSync.Resolve(owner);
            var rhythm = body ? body.GetComponent<TodoRhythm>() : null;
            if (!rhythm) return;
            if (clapped) rhythm.Clapped(); else rhythm.LandedHit();
        }
    }

    /// <summary>
    /// Carries a full clap request: owner, the near and far swap partners with their stone flags,
    /// the stone's position and whether it is known, the lands, sweeps and gut-punch flags, and the
    /// punch target.
    /// </summary>
    public sealed class TodoClapMessage : INetMessage
    {
        NetworkInstanceId owner, near, far;
        bool nearIsStone, farIsStone;
        Vector3 stoneAt;
        bool stoneKnown, lands, sweeps, gutPunch;
        NetworkInstanceId gutPunchTarget;

        public TodoClapMessage() { }
        public TodoClapMessage(NetworkInstanceId owner, NetworkInstanceId near, bool nearIsStone,
            NetworkInstanceId far, bool farIsStone, Vector3 stoneAt, bool stoneKnown, bool lands, bool sweeps,
            bool gutPunch, NetworkInstanceId gutPunchTarget)
        {
            this.owner = owner;
            this.near = near;
            this.nearIsStone = nearIsStone;
            this.far = far;
            this.farIsStone = farIsStone;
            this.stoneAt = stoneAt;
            this.stoneKnown = stoneKnown;
            this.lands = lands;
            this.sweeps = sweeps;
            this.gutPunch = gutPunch;
            this.gutPunchTarget = gutPunchTarget;
        }

        /// <summary>
        /// The eleven fields go out in this order, and Deserialize must mirror it. Adding or
        /// reordering a field on one side alone would shift every later read.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(near);
            writer.Write(nearIsStone);
            writer.Write(far);
            writer.Write(farIsStone);
            writer.Write(stoneAt);
            writer.Write(stoneKnown);
            writer.Write(lands);
            writer.Write(sweeps);
            writer.Write(gutPunch);
            writer.Write(gutPunchTarget);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
            near = reader.ReadNetworkId();
            nearIsStone = reader.ReadBoolean();
            far = reader.ReadNetworkId();
            farIsStone = reader.ReadBoolean();
            stoneAt = reader.ReadVector3();
            stoneKnown = reader.ReadBoolean();
            lands = reader.ReadBoolean();
            sweeps = reader.ReadBoolean();
            gutPunch = reader.ReadBoolean();
            gutPunchTarget = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-clap RECEIVED");
            if (!NetworkServer.active) return;
            var body = TodoStoneSync.Resolve(owner);
            if (!(body && body.GetComponent<TodoBoogieWoogie>() is { } emitter)) return;
            emitter.PerformForClient(TodoStoneSync.Resolve(near), nearIsStone,
                TodoStoneSync.Resolve(far), farIsStone, stoneAt, stoneKnown, lands, sweeps,
                gutPunch, TodoStoneSync.Resolve(gutPunchTarget));
        }
    }

    /// <summary>
    /// A move for either a body or, when isStone is set, the owner's stone. relayed marks a copy
    /// the server has already passed on, and launch carries catch momentum, zero when none.
    /// </summary>
    public sealed class TodoMoveMessage : INetMessage
    {
        NetworkInstanceId target;
        Vector3 destination;
        bool isStone;
        bool relayed;
        Vector3 launch;

        public TodoMoveMessage() { }
        public TodoMoveMessage(NetworkInstanceId target, Vector3 destination, bool isStone, bool relayed = false, Vector3 launch = default)
        {
            this.target = target;
            this.destination = destination;
            this.isStone = isStone;
            this.relayed = relayed;
            this.launch = launch;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(target);
            writer.Write(destination);
            writer.Write(isStone);
            writer.Write(relayed);
            writer.Write(launch);
        }

        public void Deserialize(NetworkReader reader)
        {
            target = reader.ReadNetworkId();
            destination = reader.ReadVector3();
            isStone = reader.ReadBoolean();
            relayed = reader.ReadBoolean();
            launch = reader.ReadVector3();
        }

        /// <summary>
        /// Every receiver acts on its own copy. A stone move goes to the owner's emitter. A body
        /// move is written where this machine has authority, and elsewhere only the portals are
        /// shown, starting from the body's current foot position.
        /// </summary>
        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-move RECEIVED");
            var body = TodoStoneSync.Resolve(target);
            if (body)
            {
                if (isStone) { body.GetComponent<TodoBoogieWoogie>()?.MoveStone(destination); }
                else if (Util.HasEffectiveAuthority(body.gameObject)) { TodoStoneSync.Apply(body, destination, launch); }
                else { TodoStoneSync.Announce(body, body.footPosition, destination); }
            }
            // The server passes on only messages that have not been relayed. That stops clients
            // from bouncing them back, and the host's own broadcast, sent with relayed true, is
            // not sent again.
            if (NetworkServer.active && !relayed)
                new TodoMoveMessage(target, destination, isStone, true, launch).Send(NetworkDestination.Clients);
        }
    }

    /// <summary>
    /// Server-to-client replay of a stone catch: where it happened, the outbound launch and who
    /// caught it.
    /// </summary>
    public sealed class TodoCatchMessage : INetMessage
    {
        NetworkInstanceId owner, catcher;
        Vector3 at, launch;

        public TodoCatchMessage() { }
        public TodoCatchMessage(NetworkInstanceId owner, NetworkInstanceId catcher, Vector3 at, Vector3 launch)
        {
            this.owner = owner;
            this.catcher = catcher;
            this.at = at;
            this.launch = launch;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(catcher);
            writer.Write(at);
            writer.Write(launch);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
            catcher = reader.ReadNetworkId();
            at = reader.ReadVector3();
            launch = reader.ReadVector3();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-catch RECEIVED");
            // The server already performed the catch before sending, so only clients replay it.
            if (NetworkServer.active) return;
            var body = TodoStoneSync.Resolve(owner);
            if (body) body.GetComponent<TodoBoogieWoogie>()?.CatchStone(at, launch, TodoStoneSync.Resolve(catcher));
        }
    }

    /// <summary>
    /// Announces a thrown stone from its origin to its destination. relayed is true when the server
    /// sent it.
    /// </summary>
    public sealed class TodoStoneMessage : INetMessage
    {
        NetworkInstanceId owner;
        Vector3 origin, destination;
        bool relayed;

        public TodoStoneMessage() { }
        public TodoStoneMessage(NetworkInstanceId owner, Vector3 origin, Vector3 destination, bool relayed)
        {
            this.owner = owner;
            this.origin = origin;
            this.destination = destination;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(origin);
            writer.Write(destination);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
            origin = reader.ReadVector3();
            destination = reader.ReadVector3();
            relayed = reader.ReadBoolean();
        }

        /// <summary>
        /// Example: a client throws and sends relayed=false. The server rebuilds the stone unless
        /// it has authority over the owner, then sends it to the clients with relayed=true. Each
        /// client rebuilds it except the owner's machine, which Receive skips.
        /// </summary>
        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-stone RECEIVED");
            // The host's own send to the clients also arrives here; it already holds that stone.
            if (NetworkServer.active && relayed) return;
            TodoStoneSync.Receive(owner, origin, destination);
            if (NetworkServer.active)
                new TodoStoneMessage(owner, origin, destination, true).Send(NetworkDestination.Clients);
        }
    }

    /// <summary>
    /// Server-to-client cue to play the best-friend line at a point. It carries no owner.
    /// </summary>
    public sealed class TodoFriendMessage : INetMessage
    {
        Vector3 at;

        public TodoFriendMessage() { }
        public TodoFriendMessage(Vector3 at)
        {
            this.at = at;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(at);
        }

        public void Deserialize(NetworkReader reader)
        {
            at = reader.ReadVector3();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-friend RECEIVED");
            // The host spoke the line before sending it.
            if (NetworkServer.active) return;
            // Clients play the line without the FriendLineInterval check, so the server's throttle
            // alone decides how often they hear it.
            TodoAssets.PlayBestFriend(at);
        }
    }

    /// <summary>
    /// Client-to-server notice that the owner scored a perfect, applied through
    /// ApplyPerfectFromWire on the server's emitter.
    /// </summary>
    public sealed class TodoPerfectMessage : INetMessage
    {
        NetworkInstanceId owner;

        public TodoPerfectMessage() { }
        public TodoPerfectMessage(NetworkInstanceId owner)
        {
            this.owner = owner;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-perfect RECEIVED");
            // A copy that reaches a client does nothing, since only the server applies the
            // perfect.
            if (!NetworkServer.active) return;
            var body = TodoStoneSync.Resolve(owner);
            if (body) body.GetComponent<TodoBoogieWoogie>()?.ApplyPerfectFromWire();
        }
    }

    /// <summary>
    /// A stone hit seen by a machine without authority over the owner. fromServer tells the host to
    /// ignore its own broadcast.
    /// </summary>
    public sealed class TodoStoneHitMessage : INetMessage
    {
        NetworkInstanceId owner, enemy;
        bool fromServer;

        public TodoStoneHitMessage() { }
        public TodoStoneHitMessage(NetworkInstanceId owner, NetworkInstanceId enemy, bool fromServer)
        {
            this.owner = owner;
            this.enemy = enemy;
            this.fromServer = fromServer;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(enemy);
            writer.Write(fromServer);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
            enemy = reader.ReadNetworkId();
            fromServer = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-stone-hit RECEIVED");
            // The host's own send comes back to it: recording it again would send it again.
            if (NetworkServer.active && fromServer) return;
            // Unknown enemies resolve to null before being passed to RecordStoneHit. Nothing
            // happens if the owner or its emitter is missing here.
            var body = TodoStoneSync.Resolve(owner);
            if (body) body.GetComponent<TodoBoogieWoogie>()?.RecordStoneHit(TodoStoneSync.Resolve(enemy));
        }
    }

    /// <summary>
    /// Client-to-server request for a revised strike, with aim origin, aim direction, stomp point
    /// and an index.
    /// </summary>
    public sealed class TodoRevisedMessage : INetMessage
    {
        NetworkInstanceId owner;
        Vector3 aimOrigin, aimDirection, stompPoint;
        int index;

        public TodoRevisedMessage() { }
        public TodoRevisedMessage(NetworkInstanceId owner, Vector3 aimOrigin, Vector3 aimDirection, Vector3 stompPoint, int index)
        {
            this.owner = owner;
            this.aimOrigin = aimOrigin;
            this.aimDirection = aimDirection;
            this.stompPoint = stompPoint;
            this.index = index;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(aimOrigin);
            writer.Write(aimDirection);
            writer.Write(stompPoint);
            writer.Write(index);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
            aimOrigin = reader.ReadVector3();
            aimDirection = reader.ReadVector3();
            stompPoint = reader.ReadVector3();
            index = reader.ReadInt32();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-revised RECEIVED");
            // Only the server runs the strike. The owner is passed through Resolve, so an unknown
            // id reaches ServerStrike as null.
            if (!NetworkServer.active) return;
            TodoRevised.ServerStrike(TodoStoneSync.Resolve(owner), aimOrigin, aimDirection, stompPoint, index);
        }
    }

    /// <summary>
    /// Server-to-client notice that the owner's revised strike first landed.
    /// </summary>
    public sealed class TodoRevisedLandedMessage : INetMessage
    {
        NetworkInstanceId owner;

        public TodoRevisedLandedMessage() { }
        public TodoRevisedLandedMessage(NetworkInstanceId owner)
        {
            this.owner = owner;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("todo-revised-landed RECEIVED");
            // Any machine may receive this, but only the one with authority over the owner calls
            // FirstLanded.
            var body = TodoStoneSync.Resolve(owner);
            if (body && Util.HasEffectiveAuthority(body.gameObject)) TodoRevised.FirstLanded(body);
        }
    }
}
