using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace NewLabyrinth
{
    // Shared state and primitives for anything that moves through the maze: one
    // grid step at the speed of a walk, the turn cost, the lift between floors.
    // Subclasses supply what is particular to them: when a walk goes on
    // (OnArrived), which way it goes (ChooseDirection), and whether they stop
    // at a tile centre.
    public abstract class GridWalker : MonoBehaviour
    {
        public Vector2Int Cell { get; protected set; }
        public int Dir { get; protected set; }
        public int Floor { get; protected set; }
        public Node Node => new Node(Cell, Floor);

        public bool IsWalking => walk != null && !walkEnded;
        public bool IsTurning { get; private set; }

        protected MazeGame game;

        protected Maze Maze => game.Level.Floors[Floor];

        // Walking speed in world units per second, the time a quarter turn
        // takes, and the time a lift takes.
        [System.NonSerialized] public float Speed = 3f;
        [System.NonSerialized] public float TurnTime90 = 0.4f;
        [System.NonSerialized] public float LiftTime = 1f;
        protected float yaw;
        protected float heightOffset;

        Coroutine walk;
        // Set when a walk ends by itself, which can happen before StartCoroutine has returned.
        bool walkEnded;

        // Time the last move ran past its end, credited to the next move.
        float carry;

        // A turn asked for during an approach: its direction (-1 for none) and
        // the distance that was still left to the centre.
        int lateDir;
        float lateRemaining;

        // Below this remaining distance a late turn is taken on the spot at the
        // centre instead of along an arc.
        const float MinArcRadius = 0.25f;

        // How far a walker is kept back from a portal's edge.
        const float PortalGap = 0.04f;

        // Called at each stop; returning false ends the walk.
        protected abstract bool OnArrived();

        // The direction to take from the current cell.
        protected abstract int ChooseDirection();

        public void Place(Vector2Int cell, int floor, int dir)
        {
            Stop();
            Cell = cell;
            Floor = floor;
            Dir = dir;
            yaw = dir * 90f;
            // Place needs game to be set before it runs, since it reads the cell centre from game.
            transform.SetPositionAndRotation(game.CellCenter(cell, floor) + Vector3.up * heightOffset, Quaternion.Euler(0f, yaw, 0f));
            OnPlaced();
        }

        public void Begin()
        {
            Stop();
            walkEnded = false;
            walk = StartCoroutine(Walk());
        }

        public void Stop()
        {
            IsTurning = false;
            // The flags are reset here because a stopped coroutine never reaches its own cleanup.
            // Without this, IsTurning could stay true after a Stop in mid-turn.
            if (walk != null) StopCoroutine(walk);
            walk = null;
        }

        // Called after Place has set the walker down.
        protected virtual void OnPlaced() { }

        protected virtual bool StopsAtCenter() => game.Level.IsLift(Floor, Cell);

        // When set, AfterArrived runs after each arrival before the walk goes on.
        protected virtual bool HasArrivalAction => false;
        protected virtual IEnumerator AfterArrived() { yield break; }

        // Returning a dir (>= 0) during a straight approach cuts the step short
        // at the body's present point and turns there toward it. The default
        // returns -1: a step never cuts.
        protected virtual int LateTurn() => -1;

        protected virtual void OnTurnStarted() { }
        protected virtual void OnLiftStarted() { }

        // Called each frame of a step or an arc with that frame's time.
        protected virtual void OnWalking(float deltaTime) { }

        // The open directions ahead: left, straight, right.
        protected List<int> ForwardOptions()
        {
            var options = new List<int>(3);
            // The order is left, straight, right, since (Dir + 3) % 4 is a quarter turn
            // anticlockwise.
            foreach (int d in new[] { (Dir + 3) % 4, Dir, (Dir + 1) % 4 })
                if (CanGo(d)) options.Add(d);
            return options;
        }

        IEnumerator Walk()
        {
            carry = 0f;
            for (; ; )
            {
                if (!OnArrived()) { walkEnded = true; yield break; }

                if (HasArrivalAction)
                {
                    yield return AfterArrived();
                    // A carry from before the arrival action would be stale by the time the walk
                    // resumes, so it is cleared.
                    carry = 0f;
                }

                // A lift takes the body to another floor before the walk goes on.
                if (game.Level.LiftTarget(Floor, Cell, out int target))
                {
                    for (var step = Lift(target); step.MoveNext(); ) yield return step.Current;
                    // After a lift the walker has changed floor, so OnArrived is asked again for
                    // the new floor before a direction is chosen.
                    if (!OnArrived()) { walkEnded = true; yield break; }
                }

                int newDir = ChooseDirection();
                if (newDir != Dir)
                    for (var step = Turn(newDir); step.MoveNext(); ) yield return step.Current;

                // Leave the tile: half a step from the centre to the opening.
                for (var step = HalfStep(LeavePoint()); step.MoveNext(); ) yield return step.Current;
                CrossEdge();

                for (; ; )
                {
                    // A lift is always a stop, even straight along its own arm.
                    if (StopsAtCenter())
                    {
                        for (var step = HalfStep(Center(Cell)); step.MoveNext(); ) yield return step.Current;
                        // Leaving the inner loop returns to the outer one, which handles the
                        // arrival, the lift and a turn on the spot from the centre.
                        break; // arrival decides the destination
                    }

                    int nextDir = ChooseDirection();
                    // Delta is the turn in quarter turns clockwise, kept in 0..3 even when nextDir
                    // is less than Dir. For example, with Dir 0 and nextDir 3, (3 % 4 + 4) % 4 = 3,
                    // which is a left turn.
                    int delta = ((nextDir - Dir) % 4 + 4) % 4;

                    // A side turn that does not lead into a portal is taken along
                    // an arc through the cell instead of stopping at its centre.
                    bool portal = game.PortalExit(Floor, Cell, nextDir, out _, out _, out _);
                    if ((delta == 1 || delta == 3) && !portal)
                    {
                        // OnArrived runs before the arc, as at any stop, so a subclass can still
                        // end the walk at this cell.
                        if (!OnArrived()) { walkEnded = true; yield break; }

                        for (var step = Arc(nextDir, delta == 1 ? 1f : -1f, 1.5f); step.MoveNext(); ) yield return step.Current;
                    }
                    else
                    {
                        for (var step = Approach(Center(Cell), delta == 0); step.MoveNext(); ) yield return step.Current;
                        if (!OnArrived()) { walkEnded = true; yield break; }

                        // Approach sets lateDir to -1 on every call, so a value from an earlier
                        // step never carries over.
                        if (lateDir >= 0)
                        {
                            // A turn was asked for while walking straight on: a
                            // reversal or a short remainder is turned at the
                            // centre, anything else along an arc from here.
                            int lateDelta = ((lateDir - Dir) % 4 + 4) % 4;
                            // A reversal has no arc. A remainder below MinArcRadius would give a
                            // very tight arc, so the walker finishes the step to the centre and
                            // turns on the spot there.
                            if (lateDelta == 2 || lateRemaining < MinArcRadius)
                            {
                                for (var step = HalfStep(Center(Cell)); step.MoveNext(); ) yield return step.Current;
                                for (var step = Turn(lateDir); step.MoveNext(); ) yield return step.Current;
                            }
                            else
                                for (var step = Arc(lateDir, lateDelta == 1 ? 1f : -1f, lateRemaining); step.MoveNext(); ) yield return step.Current;
                        }
                        else if (delta != 0)
                            for (var step = Turn(nextDir); step.MoveNext(); ) yield return step.Current;

                        for (var step = HalfStep(LeavePoint()); step.MoveNext(); ) yield return step.Current;
                    }

                    CrossEdge();
                }
            }
        }

        // A portal out of the cell counts as an opening.
        protected bool CanGo(int d)
        {
            // By precedence, && binds before ||: a neighbour counts only when it is open and not
            // blocked, but a portal always counts.
            return Maze.IsOpen(Cell, d) && !game.IsBlocked(new Node(Cell + Maze.Dirs[d], Floor))
                || game.PortalExit(Floor, Cell, d, out _, out _, out _);
        }

        // Moves into the neighbouring cell, or through a portal to the edge of
        // its exit cell, facing into that cell and kept back by PortalGap.
        void CrossEdge()
        {
            // The exit direction d2 names the edge of the exit cell the walker appears at. The
            // walker faces the opposite way, into the cell, and stands PortalGap inside that edge.
            if (game.PortalExit(Floor, Cell, Dir, out int f2, out Vector2Int c2, out int d2))
            {
                Floor = f2;
                Cell = c2;
                Dir = (d2 + 2) % 4;
                yaw = Dir * 90f;
                Vector3 back = new(Maze.Dirs[d2].x, 0f, Maze.Dirs[d2].y);
                transform.SetPositionAndRotation(CellEdge(c2, d2) - back * PortalGap, Quaternion.Euler(0f, yaw, 0f));
                OnPortal();
            }
            else
                Cell += Maze.Dirs[Dir];
        }

        // Called after the walker has passed through a portal.
        protected virtual void OnPortal() { }

        // The edge of the cell in the walking direction, pulled back by
        // PortalGap when a portal leads on from there.
        Vector3 LeavePoint()
        {
            Vector3 edge = CellEdge(Cell, Dir);
            return game.PortalExit(Floor, Cell, Dir, out _, out _, out _)
                ? edge - new Vector3(Maze.Dirs[Dir].x, 0f, Maze.Dirs[Dir].y) * PortalGap
                : edge;
        }

        Vector3 Center(Vector2Int c) => game.CellCenter(c, Floor) + Vector3.up * heightOffset;

        Vector3 CellEdge(Vector2Int c, int dir)
        {
            var o = Maze.Dirs[dir];
            return Center(c) + new Vector3(o.x, 0f, o.y) * 1.5f;
        }

        IEnumerator HalfStep(Vector3 to)
        {
            var from = transform.position;
            float duration = (to - from).magnitude / Speed;
            float t;
            // The loop starts at the carried time. If carry is already at or past the duration,
            // the body jumps straight to the target, and the leftover time passes on to the move
            // after.
            for (t = carry; t < duration; t += Time.deltaTime)
            {
                transform.position = Vector3.Lerp(from, to, t / duration);
                yield return null;
                OnWalking(Time.deltaTime);
            }
            // Carry is the time that ran past the end of this move. The next move starts at that
            // time, so overshoot is not lost between segments and the pace stays even across
            // frames.
            carry = t - duration;
            transform.position = to;
        }

        // A straight move toward `to`. When `allowLate`, LateTurn is asked every
        // frame; a yes stops the move where the body stands and records the turn
        // and the distance left in lateDir and lateRemaining.
        IEnumerator Approach(Vector3 to, bool allowLate)
        {
            lateDir = -1;

            var from = transform.position;
            float distance = (to - from).magnitude;
            float duration = distance / Speed;
            float t;
            for (t = carry; t < duration; t += Time.deltaTime)
            {
                transform.position = Vector3.Lerp(from, to, t / duration);
                if (allowLate)
                {
                    int cut = LateTurn();
                    if (cut >= 0)
                    {
                        lateDir = cut;
                        // The distance still left to the centre becomes the radius of a later arc.
                        // Cut at t/duration = 0.6 of a 1.5 approach, it leaves 0.6, so the arc
                        // ends 0.6 along the new heading.
                        lateRemaining = distance * (1f - t / duration);
                        // The frame was cut short and its time is not used, so nothing is credited
                        // to the next move.
                        carry = 0f;
                        yield break;
                    }
                }
                yield return null;
                OnWalking(Time.deltaTime);
            }
            carry = t - duration;
            transform.position = to;
        }

        // A quarter turn along an arc of the given radius, about a pivot that
        // lies that far ahead along the new heading. `sign` picks the sweep.
        IEnumerator Arc(int newDir, float sign, float radius)
        {
            var dir = new Vector3(Maze.Dirs[newDir].x, 0f, Maze.Dirs[newDir].y);
            var from = transform.position;
            // The pivot lies radius ahead along the new heading, so the sweep starts facing the
            // old heading and ends facing the new one. For a full side turn the radius is 1.5,
            // which is the centre-to-edge distance, so the arc joins one opening to the next.
            var pivot = from + dir * radius;
            var fromOffset = from - pivot;
            float fromYaw = yaw;
            float toYaw = yaw + 90f * sign;

            // The arc is a quarter circle: its length is pi/2 times the radius. With radius 1.5
            // and Speed 3, that is about 2.36 / 3 = 0.79 s.
            float duration = Mathf.PI * 0.5f * radius / Speed;
            // Dir is set before the first frame, so ChooseDirection, CanGo and any hook called
            // during the arc all see the new heading, not the old one.
            Dir = newDir; // committed now: the heading tracks the arc's end
            OnTurnStarted();
            IsTurning = true;
            float t;
            for (t = carry; t < duration; t += Time.deltaTime)
            {
                float a = t / duration;
                transform.SetPositionAndRotation(
                    pivot + Quaternion.AngleAxis(90f * sign * a, Vector3.up) * fromOffset,
                    Quaternion.Euler(0f, Mathf.Lerp(fromYaw, toYaw, a), 0f));
                yield return null;
                OnWalking(Time.deltaTime);
            }
            carry = t - duration;
            IsTurning = false;
            // Repeat keeps the yaw within [0, 360) so it does not grow without limit over many
            // turns. Lerp above uses the raw yaw so the sweep does not wrap the wrong way.
            yaw = Mathf.Repeat(toYaw, 360f);
            transform.SetPositionAndRotation(
                pivot + Quaternion.AngleAxis(90f * sign, Vector3.up) * fromOffset,
                Quaternion.Euler(0f, yaw, 0f));
        }

        // A turn on the spot, eased with SmoothStep: it leaves slowly, gathers
        // speed, arrives slowly.
        IEnumerator Turn(int newDir)
        {
            int delta = ((newDir - Dir) % 4 + 4) % 4;
            // A delta of 3 becomes -90 so that a left turn is one quarter turn back, not three
            // forward. A reversal (delta 2) takes twice TurnTime90.
            float angle = delta == 3 ? -90f : delta * 90f;

            float from = yaw;
            float to = yaw + angle;
            float duration = TurnTime90 * Mathf.Abs(angle) / 90f;

            Dir = newDir;
            OnTurnStarted();
            IsTurning = true;
            float t;
            for (t = carry; t < duration; t += Time.deltaTime)
            {
                float a = Mathf.SmoothStep(0f, 1f, t / duration);
                transform.rotation = Quaternion.Euler(0f, Mathf.Lerp(from, to, a), 0f);
                yield return null;
            }
            carry = t - duration;
            IsTurning = false;
            yaw = Mathf.Repeat(to, 360f);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        // Moves the body to the centre of the same cell on another floor.
        IEnumerator Lift(int otherFloor)
        {
            OnLiftStarted();
            IsTurning = true;
            var from = transform.position;
            var to = game.CellCenter(Cell, otherFloor) + Vector3.up * heightOffset;
            float t;
            for (t = carry; t < LiftTime; t += Time.deltaTime)
            {
                transform.position = Vector3.Lerp(from, to, t / LiftTime);
                yield return null;
            }
            carry = t - LiftTime;
            transform.position = to;
            // The floor changes only at the end of the lift, so Maze and CellCenter use the old
            // floor for the whole ride.
            Floor = otherFloor;
            IsTurning = false;
        }
    }
}
