using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Rentetor.Tools.Tilemaps
{
    public static class TilemapExtensions
    {
        public struct TilePosition<T>
        {
            public T tile;
            public Vector3Int cell;
            /// <summary>
            /// The cell's transform matrix; a negative scale means the tile is flipped.
            /// </summary>
            public Matrix4x4 matrix;

            public TilePosition(T tile, Vector3Int cell, Matrix4x4 matrix)
            {
                this.tile = tile;
                this.cell = cell;
                this.matrix = matrix;
            }
        }

        /// <summary>
        /// One item per occupied cell within cellBounds; empty cells are skipped, and a null or
        /// destroyed tilemap yields nothing.
        /// </summary>
        public static IEnumerable<TilePosition<TileBase>> EnumerateTilePositions(this Tilemap tilemap)
        {
            if (tilemap == null) yield break;
            foreach (var cell in tilemap.cellBounds.allPositionsWithin)
            {
                var tile = tilemap.GetTile(cell);
                if (tile == null) continue;
                yield return new TilePosition<TileBase>(tile, cell, tilemap.GetTransformMatrix(cell));
            }
        }

        /// <summary>
        /// Fractional cell coordinates of a world position.
        /// </summary>
        public static Vector3 WorldToCellInterpolated(this Grid grid, Vector3 worldPosition)
            => grid.LocalToCellInterpolated(grid.WorldToLocal(worldPosition));
    }
}
