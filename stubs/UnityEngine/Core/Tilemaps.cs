// Stand-in for UnityEngine.GridLayout, Grid, and UnityEngine.Tilemaps.Tilemap, TileBase and Tile (the Unity
// engine is not rebuilt here): real rectangular cell geometry, tiles per cell with a per-cell transform
// matrix, and the used-cell bounds.
using System.Collections.Generic;
using UnityEngine.Tilemaps;

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        public Vector3 cellSize => CellSize;

        internal virtual Vector3 CellSize => new Vector3(1f, 1f, 0f);

        public Vector3 WorldToLocal(Vector3 worldPosition) => transform.InverseTransformPoint(worldPosition);

        public Vector3 LocalToWorld(Vector3 localPosition) => transform.TransformPoint(localPosition);

        /// <summary>Fractional cell coordinates of a local position; a cell axis of size 0 keeps the local value.</summary>
        public Vector3 LocalToCellInterpolated(Vector3 localPosition)
        {
            var size = cellSize;
            return new Vector3(localPosition.x / size.x, localPosition.y / size.y, size.z == 0f ? localPosition.z : localPosition.z / size.z);
        }

        public Vector3Int WorldToCell(Vector3 worldPosition) => Vector3Int.FloorToInt(LocalToCellInterpolated(WorldToLocal(worldPosition)));

        public Vector3 CellToLocal(Vector3Int cellPosition)
        {
            var size = cellSize;
            return new Vector3(cellPosition.x * size.x, cellPosition.y * size.y, cellPosition.z * size.z);
        }

        public Vector3 GetCellCenterLocal(Vector3Int position) => CellToLocal(position) + new Vector3(cellSize.x * 0.5f, cellSize.y * 0.5f, 0f);

        public Vector3 GetCellCenterWorld(Vector3Int position) => LocalToWorld(GetCellCenterLocal(position));
    }

    public sealed class Grid : GridLayout
    {
        private Vector3 _cellSize = new Vector3(1f, 1f, 0f);

        public new Vector3 cellSize
        {
            get => _cellSize;
            set => _cellSize = value;
        }

        internal override Vector3 CellSize => _cellSize;
    }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public Sprite sprite;
    }

    public sealed class Tilemap : GridLayout
    {
        private readonly Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();
        private readonly Dictionary<Vector3Int, Matrix4x4> _matrices = new Dictionary<Vector3Int, Matrix4x4>();

        /// <summary>The Grid on this object or a parent, whose cell size the tilemap uses.</summary>
        public Grid layoutGrid => GetComponentInParent<Grid>();

        internal override Vector3 CellSize => layoutGrid != null ? layoutGrid.cellSize : base.CellSize;

        /// <summary>The bounds of the used cells, max exclusive; empty when no tile is set.</summary>
        public BoundsInt cellBounds
        {
            get
            {
                // The bounds are worked out from the set tiles on every read, so they shrink when
                // tiles are removed. Unity's bounds only grow until CompressBounds is called.
                if (_tiles.Count == 0) return new BoundsInt(0, 0, 0, 0, 0, 0);
                int xMin = int.MaxValue, yMin = int.MaxValue, zMin = int.MaxValue, xMax = int.MinValue, yMax = int.MinValue, zMax = int.MinValue;
                foreach (var cell in _tiles.Keys)
                {
                    xMin = Mathf.Min(xMin, cell.x); yMin = Mathf.Min(yMin, cell.y); zMin = Mathf.Min(zMin, cell.z);
                    xMax = Mathf.Max(xMax, cell.x); yMax = Mathf.Max(yMax, cell.y); zMax = Mathf.Max(zMax, cell.z);
                }
                return new BoundsInt(xMin, yMin, zMin, xMax - xMin + 1, yMax - yMin + 1, zMax - zMin + 1);
            }
        }

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null)
            {
                _tiles.Remove(position);
                _matrices.Remove(position);
            }
            else _tiles[position] = tile;
        }

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out var tile) && tile != null ? tile : null;

        public bool HasTile(Vector3Int position) => GetTile(position) != null;

        public Sprite GetSprite(Vector3Int position) => GetTile(position) is Tile tile ? tile.sprite : null;

        public Matrix4x4 GetTransformMatrix(Vector3Int position) => _matrices.TryGetValue(position, out var matrix) ? matrix : Matrix4x4.identity;

        public void SetTransformMatrix(Vector3Int position, Matrix4x4 transform)
        {
            if (HasTile(position)) _matrices[position] = transform;
        }

    }
}
