using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NewLabyrinth.Tests
{
    // Each game mode played through the Game scene, with only keys and clicks.
    public class ModeTests : IDisposable
    {
        public void Dispose()
        {
            GameSettings.GameMode = GameMode.Normal;
            GameSettings.Mode = GraphicsMode.Modern;
            GameSettings.MazeSize = 10;
            GameSettings.Floors = 1;
            Engine.Reset();
        }

        static Node Goal(MazeGame g) => new Node(g.Level.Goal, g.Level.GoalFloor);

        [Fact]
        public void NormalRockFlipsTheViewSmileySolvesAndTheNextMazeFollows()
        {
            var game = Play.NewGame(GameMode.Normal);
            var rock = Play.Where(game, "Rock").Single();
            Assert.True(Play.SteerUntil(game, () => game.Player.Flipped, 90f, () => rock), "never reached the rock");
            Play.Wait(1f);
            Assert.True(Camera.main.transform.up.y < -0.9f);
            Assert.Contains("upside down", Play.Look());

            float solvedIn = -1f;
            game.MazeSolved += t => solvedIn = t;
            Assert.True(Play.SteerUntil(game, () => solvedIn >= 0, 120f), "never reached the smiley");
            Play.Wait(1f);
            string look = Play.Look();
            Assert.Contains("You found the smiley!", look);
            Assert.Contains("MAZE 1 COMPLETE", look);
            Assert.True(Play.Until(() => game.MazeNumber == 2 && game.Running, 10f));
            Assert.Contains("MAZE 2", Play.Look());
            Assert.False(game.Player.Flipped);
            Assert.Empty(Engine.Errors);
        }

        // The side (-1 anticlockwise, 1 clockwise) open at the junction ahead of a plain stretch; 0 for none.
        static int JunctionAhead(MazeGame game)
        {
            var p = game.Player;
            var m = game.Level.Floors[p.Floor];
            var ahead = p.Cell + Maze.Dirs[p.Dir];
            if (p.IsTurning || !m.IsOpen(p.Cell, p.Dir) || m.IsOpen(p.Cell, (p.Dir + 1) % 4) || m.IsOpen(p.Cell, (p.Dir + 3) % 4)
                || game.HasEventAt(ahead, p.Floor)) return 0;
            foreach (int side in new[] { -1, 1 })
                if (m.IsOpen(ahead, (p.Dir + side + 4) % 4) && (m.IsOpen(ahead, p.Dir) || m.IsOpen(ahead, (p.Dir - side + 4) % 4)))
                    return side;
            return 0;
        }

        [Fact]
        public void QueuedTurnIsTakenAtTheNextJunctionAndSwapsWhileFlipped()
        {
            var game = Play.NewGame(GameMode.Normal, size: 10);
            var p = game.Player;
            foreach (bool flipped in new[] { false, true })
            {
                if (flipped)
                {
                    var rock = Play.Where(game, "Rock").First();
                    Assert.True(Play.SteerUntil(game, () => p.Flipped, 120f, () => rock), "never reached a rock");
                }
                int side = 0;
                Assert.True(Play.Until(() => (side = JunctionAhead(game)) != 0, 90f), "no junction came");
                int dir = p.Dir;
                // Left turns anticlockwise on screen, clockwise in the world while the view is upside down.
                Play.Key((side < 0) != flipped ? Key.LeftArrow : Key.RightArrow);
                Assert.True(Play.Until(() => p.Dir != dir, 5f));
                Assert.Equal((dir + side + 4) % 4, p.Dir);
            }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LiftCarriesThePlayerToTheOtherFloor()
        {
            var game = Play.NewGame(GameMode.Normal, floors: 2);
            Assert.Contains("FLOOR 1/2", Play.Look());
            var lift = game.Level.Lifts[0];
            var top = new Node(lift.Cell, lift.Lower + 1);
            Assert.True(Play.SteerUntil(game, () => game.Player.Floor == lift.Lower + 1 || game.Player.Floor != 0, 120f,
                () => game.Player.Floor == 0 ? top : Goal(game)));
            Play.Frame();
            string look = Play.Look();
            Assert.Contains("FLOOR 2/2", look);
            Assert.Contains("lift x1", look);
            Assert.Empty(Engine.Errors);
        }
    }
}
