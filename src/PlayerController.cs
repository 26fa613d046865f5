using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace NewLabyrinth
{
    public class PlayerController : GridWalker
    {
        public Camera Camera { get; private set; }
        public QueuedTurn Queued { get; private set; }
        public bool Flipped { get; private set; }
        public bool AcceptInput { get; set; }
        public bool WanderRandomly { get; set; }

        Transform roll;
        float rollAngle;
        float stepTimer;
        readonly System.Random rng = new System.Random();
        bool flipPending;
        [System.NonSerialized] public float FlipTime = 0.575f;

        public void Init(MazeGame owner)
        {
            game = owner;
            // Keeps the camera one unit above the walker's base position.
            heightOffset = 1f; // eye level

            // The flip rolls this wrapper about its z; the camera is its child, so the view turns
            // over while position and forward stay put.
            roll = new GameObject("Roll").transform;
            roll.SetParent(transform, false);
            var camObj = new GameObject("Camera");
            camObj.transform.SetParent(roll, false);
            // The tag makes this camera Camera.main, which the billboards and rats rely on.
            camObj.tag = "MainCamera";
            Camera = camObj.AddComponent<Camera>();
            Camera.fieldOfView = 60f;
            Camera.nearClipPlane = 0.03f;
            Camera.farClipPlane = 200;
            Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.backgroundColor = Color.black;
            camObj.AddComponent<AudioListener>();
        }

        protected override void OnPlaced()
        {
            // Placing the player resets the view upright and drops any pending flip or queued
            // turn.
            Flipped = false;
            rollAngle = 0;
            flipPending = false;
            Queued = QueuedTurn.None;
            roll.localRotation = Quaternion.identity;
        }

        void Update()
        {
            // A time scale of zero means paused; turns are not queued while paused.
            if (AcceptInput && Time.timeScale > 0) ReadInput();
        }

        public void ToggleFlip() => flipPending = true;

        /// <summary>
        /// A flip is only ever applied on arrival at a cell, never in the middle of a step.
        /// </summary>
        protected override bool HasArrivalAction => flipPending;

        // A pending flip plays out on arrival: the view rolls half a turn.
        protected override IEnumerator AfterArrived()
        {
            if (!flipPending) yield break;
            flipPending = false;
            Flipped = !Flipped;
            float from = rollAngle, to = rollAngle + 180f;

            for (float t = 0; t < FlipTime; t += Time.deltaTime)
            {
                rollAngle = Mathf.Lerp(from, to, t / FlipTime);
                roll.localRotation = Quaternion.Euler(0, 0, rollAngle);
                yield return null;
            }

            // Wrap the accumulated angle.
            rollAngle = Mathf.Repeat(to, 360f);
            roll.localRotation = Quaternion.Euler(0, 0, rollAngle);
        }

        void ReadInput()
        {
            var kb = Keyboard.current;
            bool Pressed(Key a, Key d, ButtonControl dpad, ButtonControl stick) =>
                (kb != null && (kb[a].wasPressedThisFrame || kb[d].wasPressedThisFrame)) ||
                (dpad != null && dpad.wasPressedThisFrame) ||
                (stick != null && stick.wasPressedThisFrame);

            var pad = Gamepad.current;
            // Only one direction is queued per frame, in the order left, right, forward, back, and
            // a new press replaces the old one.
            if (Pressed(Key.LeftArrow, Key.A, pad?.dpad.left, pad?.leftStick.left)) Queued = QueuedTurn.Left;
            else if (Pressed(Key.RightArrow, Key.D, pad?.dpad.right, pad?.leftStick.right)) Queued = QueuedTurn.Right;
            else if (Pressed(Key.UpArrow, Key.W, pad?.dpad.up, pad?.leftStick.up)) Queued = QueuedTurn.Forward;
            else if (Pressed(Key.DownArrow, Key.S, pad?.dpad.down, pad?.leftStick.down)) Queued = QueuedTurn.Back;
        }

        // World direction for a turn relative to the camera, honoring the (possibly flipped) handedness.
        int WorldDir(QueuedTurn turn)
        {
            switch (turn)
            {
                // When the view is upside down, left and right on screen swap in the world.
                case QueuedTurn.Left: return (Dir + (Flipped ? 1 : 3)) % 4;
                case QueuedTurn.Right: return (Dir + (Flipped ? 3 : 1)) % 4;
                case QueuedTurn.Back: return (Dir + 2) % 4;
                default: return Dir;
            }
        }

        protected override bool OnArrived() => game.OnPlayerArrived(Cell, Floor);

        protected override bool StopsAtCenter() => base.StopsAtCenter() || game.HasEventAt(Cell, Floor);

        protected override void OnLiftStarted() => AudioManager.Play(Sfx.Lift);

        // On reaching a cell: a queued Back wins if the way back is open; a dead end turns back
        // (and traps the player if even that is closed); a single way on is taken; otherwise a
        // queued turn is taken if open, else AutoDirection decides. A queued direction that is
        // closed is just forgotten.
        protected override int ChooseDirection()
        {
            List<int> cont = ForwardOptions();
            if (Queued == QueuedTurn.Back && CanGo((Dir + 2) % 4))
            {
                Queued = QueuedTurn.None;
                return (Dir + 2) % 4;
            }

            if (cont.Count == 0)
            {
                // With neither forward nor back open, the game is told the player is trapped, but
                // he still faces back.
                if (!CanGo((Dir + 2) % 4)) game.OnPlayerTrapped();
                return (Dir + 2) % 4;
            }
            if (cont.Count == 1)
                return cont[0];

            if (Queued != QueuedTurn.None)
            {
                int want = WorldDir(Queued);
                Queued = QueuedTurn.None;
                return cont.Contains(want) ? want : AutoDirection(cont);
            }
            return AutoDirection(cont);
        }

        // Wandering picks any branch at random; otherwise the player carries straight on if he
        // can and picks a branch at random if he can't.
        int AutoDirection(List<int> options)
        {
            if (WanderRandomly) return options[rng.Next(options.Count)];
            return options.Contains(Dir) ? Dir : options[rng.Next(options.Count)];
        }

        protected override int LateTurn()
        {
            // Only turns can be taken late; Forward needs no turn.
            if (Queued == QueuedTurn.None || Queued == QueuedTurn.Forward) return -1;
            int turn = WorldDir(Queued);
            // A late left or right is only taken where there is a real junction; Back only needs
            // the way behind to be open.
            if (!CanGo(turn) || (Queued != QueuedTurn.Back && ForwardOptions().Count < 2))
                return -1;
            Queued = QueuedTurn.None;
            return turn;
        }

        protected override void OnTurnStarted() => AudioManager.Play(Sfx.Turn);

        protected override void OnPortal() => AudioManager.Play(Sfx.PortalEnter);

        protected override void OnWalking(float deltaTime)
        {
            stepTimer -= deltaTime;
            if (stepTimer <= 0)
            {
                // One step sound every quarter second of walking.
                stepTimer = 0.25f;
                AudioManager.Play(Sfx.Step);
            }
        }
    }
}
