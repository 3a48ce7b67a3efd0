/*
 * Plain value record holding a position, a color, a time and a rainbow flag, with no logic.
 */
using UnityEngine;

namespace RainbowPotions
{
    internal struct BreakRecord
    {
        public Vector3 Position;
        public Color Color;
        public float Time;
        public bool Rainbow;
    }
}
