/*
 * Moves a rat one cell at a time through its floor of the maze on its own coroutine. At each cell
 * it picks a random open way, never turning back unless nothing else is open and never stepping
 * into a lift cell. LateUpdate mirrors the sprite toward the direction of travel and, when hopping
 * is on, bobs it while the rat moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace NewLabyrinth
{
    // A stray rat: wanders the corridors at a leisurely pace and only turns back when it has to.
    public class Rat : MonoBehaviour
    {
        MazeGame game;
        Transform sprite;
        Vector2Int cell;
        int floor;
        int dir;
        Vector3 moveDir;

        [System.NonSerialized] public float Speed = 2.2f; // saunters
        readonly System.Random rng = new System.Random();

        public void Init(MazeGame owner, Node start, Transform spriteTransform, bool hops)
        {
            hop = hops;
            game = owner;
            cell = start.Cell;
            floor = start.Floor;
            sprite = spriteTransform;
            // A random starting direction means the first choice excludes a random way as "back".
            dir = rng.Next(4);
            transform.position = game.CellCenter(cell, floor);
            StartCoroutine(Wander());
        }

        IEnumerator Wander()
        {
            var options = new List<int>(4);
            while (true)
            {
                Maze maze = game.Level.Floors[floor];
                // A way counts as open only if the maze is open there and the next cell is not a
                // lift.
                bool Open(int d) =>
                    maze.IsOpen(cell, d) && !game.Level.IsLift(floor, cell + Maze.Dirs[d]);

                options.Clear();
                for (int d = 0; d < 4; d++)
                    if (d != (dir + 2) % 4 && Open(d))
                        options.Add(d);
                dir = options.Count > 0 ? options[rng.Next(options.Count)] : (dir + 2) % 4;

                // This fails only at a dead end whose way back is also closed; the rat then waits
                // half a second and tries again.
                if (!Open(dir)) { yield return new WaitForSeconds(0.5f); continue; }

                Vector2Int target = cell + Maze.Dirs[dir];
                Vector3 from = transform.position, to = game.CellCenter(target, floor);
                moveDir = (to - from).normalized;
                // Each step takes 3/Speed seconds, about 1.36 s at the default 2.2.
                float duration = 3f / Speed;
                for (float t = 0; t < duration; t += Time.deltaTime)
                {
                    transform.position = Vector3.Lerp(from, to, t / duration);
                    hopTime += Time.deltaTime;
                    yield return null;
                }
                transform.position = to;
                cell = target;
            }
        }

        bool hop;
        float hopTime;

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null || sprite == null) return;
            // Makes the sprite's x scale negative when the rat moves toward the camera's left,
            // keeping its magnitude.
            float side = Vector3.Dot(moveDir, cam.transform.right);
            Vector3 s = sprite.localScale;
            s.x = Mathf.Abs(s.x) * (side < 0 ? -1f : 1f);
            sprite.localScale = s;
            // |sin(14t)| × 0.06 gives a hop every π/14 ≈ 0.22 s, and hopTime only advances while
            // the rat is walking.
            if (hop)
                sprite.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(hopTime * 14f)) * 0.06f, 0);
        }
    }
}
