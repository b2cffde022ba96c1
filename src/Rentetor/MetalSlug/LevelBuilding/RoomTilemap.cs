using System;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Rentetor.MetalSlug.LevelBuilding
{
    public class RoomTilemap : MonoBehaviour
    {
        [SerializeField] private int _elevation;

        private Action _onRoomChange;

        public Tilemap Tilemap => GetComponent<Tilemap>();

        /// <summary>
        /// Setting a different elevation raises the room-change callbacks.
        /// </summary>
        public int Elevation
        {
            get => _elevation;
            set
            {
                if (_elevation == value) return;
                _elevation = value;
                _onRoomChange?.Invoke();
            }
        }

        /// <summary>
        /// Registers or unregisters a room-change callback; pass the same delegate instance for
        /// both. Registering twice keeps a single entry.
        /// </summary>
        public void Listen(Action callback, bool toggle)
        {
            _onRoomChange -= callback;
            if (toggle) _onRoomChange += callback;
        }
    }
}
