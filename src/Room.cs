/*
 * Room is a plain data record for one cabin room, with axis-aligned X/Z bounds, a height and
 * layout tags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LakeNoodle
{
    internal class Room
    {
        public int id;
        public float x0, x1, z0, z1, h;
        public bool great;
        public float fy;
        public bool hasHole;
        public float hx0, hx1, hz0, hz1;

        /// <summary>
        /// C gives the footprint centre at height y. HW and HD are half-width and half-depth, for
        /// example x0 = 2 and x1 = 6 give HW = 2.
        /// </summary>
        public Vector3 C(float y = 0) => new Vector3((x0 + x1) / 2, y, (z0 + z1) / 2);
        public float HW => (x1 - x0) / 2;
        public float HD => (z1 - z0) / 2;

        public int depth = 999;
        public string type = "Hall";
        public List<UnityEngine.Vector2Int> cells = new List<UnityEngine.Vector2Int>();
        public List<(char, float)> gaps = new List<(char, float)>();
        public List<(char, float, float)> ugaps = new List<(char, float, float)>();
        public char stairSide = ' ';
    }
}
