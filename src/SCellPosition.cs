/*
 * A tile cell position with its flip flags packed as bits, so both flips give a mask of 3; cell4
 * widens the cell to a Vector4 with w set to 0.
 */
using Rentetor.Tools.Extensions;
using UnityEngine;

namespace Rentetor.Rendering
{
    public struct SCellPosition
    {
        public const int FlipMaskX = 1;
        public const int FlipMaskY = 2;
        
        public Vector3 cell;
        public int flipMask;
        public Vector4 cell4 => cell;
        public bool flipX
        {
            get => flipMask.HasFlag(FlipMaskX);
            set => flipMask = flipMask.SetFlag(FlipMaskX, value);
        }
        public bool flipY
        {
            get => flipMask.HasFlag(FlipMaskY);
            set => flipMask = flipMask.SetFlag(FlipMaskY, value);
        }
    }
}
