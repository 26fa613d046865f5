/*
 * Identifies a maze position as a grid cell on a floor, with value equality comparing both cell
 * and floor.
 */
using System;
using UnityEngine;

namespace NewLabyrinth
{
    public readonly struct Node : IEquatable<Node>
    {
        public readonly Vector2Int Cell;
        public readonly int Floor;

        public Node(Vector2Int cell, int floor)
        {
            Cell = cell;
            Floor = floor;
        }

        public bool Equals(Node o) => Cell == o.Cell && Floor == o.Floor;

        public override bool Equals(object obj) => obj is Node n && Equals(n);
    }
}
