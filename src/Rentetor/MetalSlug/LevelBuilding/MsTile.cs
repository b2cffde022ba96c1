using UnityEngine;
using UnityEngine.Tilemaps;

namespace Rentetor.MetalSlug.LevelBuilding
{
    public class MsTile : Tile
    {
        [SerializeField] private Vector3Int _size = Vector3Int.one;

        /// <summary>
        /// Size of the tile in cells.
        /// </summary>
        public Vector3Int Size => _size;
    }
}
