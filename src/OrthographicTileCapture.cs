/*
 * Provides a preview rig for captures. It places either a tile at `_tileCell` in the child
 * `RoomTilemap` named "Preview", or an instance of a prefab under `_root`. It then renders
 * `_targetCamera` into four temporary render textures: a plain view and the factory's caster,
 * receiver and performance views. The object deactivates itself in `Awake`. The textures are
 * created once, at the camera's pixel size, and are released on destroy.
 */
using Rentetor.MetalSlug.LevelBuilding;
using Rentetor.Tools;
using Rentetor.Tools.Tilemaps;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Rentetor.Rendering
{
    public class OrthographicTileCapture : MonoBehaviour
    {
        const HideFlags HideFlag = HideFlags.DontSave;

        [SerializeField]
        Camera _targetCamera;
        [SerializeField]
        OrthographicShadowFactory _factory;
        [SerializeField]
        Transform _root;

        [SerializeField]
        Vector3Int _tileCell;

        RenderTexture _captureBase;
        RenderTexture _captureShadowVolumes;
        RenderTexture _captureReceiverVolumes;
        RenderTexture _capturePerformances;

        Component _lastPrefab;
        Component _lastInstance;

        void Awake()
        {
            gameObject.SafeSetActive(false);
        }

        /// <summary>
        /// A tile and a prefab instance are exclusive: setting a tile removes the prefab instance,
        /// and `SetPrefab` clears the tile first.
        /// </summary>
        public void SetTile(TileBase tile)
        {
            SetupTile(tile);
            ClearPrefabInstance();
        }

        public T SetPrefab<T>(T prefab) where T : Component
        {
            SetupTile(null);
            return SetupPrefab(prefab);
        }

        /// <summary>
        /// Finds a child tilemap by name and flips its renderer; the shadow component's enabled
        /// state is set to match the renderer's new state.
        /// </summary>
        public void ToggleTilemap(string tilemap)
        {
            var room = GetComponentsInChildren<RoomTilemap>().ToList().Find(t => t.name == tilemap);
            var render = room.GetComponent<TilemapRenderer>();
            var shadow = room.GetComponent<OrthographicTilemapShadow>();

            render.enabled = !render.enabled;
            shadow.enabled = render.enabled;
        }

        /// <summary>
        /// Always appends the four textures in the order base, casters, receivers, performances, so
        /// callers can index them by that order. If the camera or factory is missing, no render
        /// happens and the fields are added as they stand, which is null if they were never
        /// created.
        /// </summary>
        public void Capture(List<RenderTexture> toFill)
        {
            CaptureTilesOnRenderTarget();

            toFill.Add(_captureBase);
            toFill.Add(_captureShadowVolumes);
            toFill.Add(_captureReceiverVolumes);
            toFill.Add(_capturePerformances);
        }

        public Vector3Int Cell => _tileCell;

        void CaptureTilesOnRenderTarget()
        {
            if (_targetCamera == null)
            {
                return;
            }

            if (_factory == null)
            {
                return;
            }

            CreateRT();

            // Renders the preview once per view: base, then the factory's caster, receiver and
            // performance views; each toggle switches the previous view off, the last toggle its own.
            var targetTexture = _targetCamera.targetTexture;

            _targetCamera.targetTexture = _captureBase;
            _targetCamera.Render();

            _factory.ToggleCasterView();
            _targetCamera.targetTexture = _captureShadowVolumes;
            _targetCamera.Render();

            _factory.ToggleReceiverView();
            _targetCamera.targetTexture = _captureReceiverVolumes;
            _targetCamera.Render();

            _factory.TogglePerformanceView();
            _targetCamera.targetTexture = _capturePerformances;
            _targetCamera.Render();
            _factory.TogglePerformanceView();

            _targetCamera.targetTexture = targetTexture;
        }

        void OnDestroy()
        {
            ClearAll();
        }

        void ClearAll()
        {
            RenderTexture.ReleaseTemporary(_captureBase);
            _captureBase = null;

            RenderTexture.ReleaseTemporary(_captureReceiverVolumes);
            _captureReceiverVolumes = null;

            RenderTexture.ReleaseTemporary(_captureShadowVolumes);
            _captureShadowVolumes = null;

            RenderTexture.ReleaseTemporary(_capturePerformances);
            _capturePerformances = null;
        }

        /// <summary>
        /// Textures are created only once, on the first capture, so their size is fixed by the
        /// camera size at that moment. They use a 24-bit depth buffer and the default colour
        /// format.
        /// </summary>
        void CreateRT()
        {
            if (_captureBase == null)
            {
                _captureBase = RenderTexture.GetTemporary(_targetCamera.pixelWidth, _targetCamera.pixelHeight
                    , 24
                    , RenderTextureFormat.Default);
                _captureBase.anisoLevel = 0;
                _captureBase.name = "capture Base";

                _captureReceiverVolumes = RenderTexture.GetTemporary(_targetCamera.pixelWidth, _targetCamera.pixelHeight
                    , 24
                    , RenderTextureFormat.Default);
                _captureReceiverVolumes.anisoLevel = 0;
                _captureReceiverVolumes.name = "capture Receiver";

                _captureShadowVolumes = RenderTexture.GetTemporary(_targetCamera.pixelWidth, _targetCamera.pixelHeight
                    , 24
                    , RenderTextureFormat.Default);
                _captureShadowVolumes.anisoLevel = 0;
                _captureShadowVolumes.name = " capture casters";

                _capturePerformances = RenderTexture.GetTemporary(_targetCamera.pixelWidth, _targetCamera.pixelHeight
                    , 24
                    , RenderTextureFormat.Default);
                _capturePerformances.anisoLevel = 0;
                _capturePerformances.name = " capture performances";
            }
        }

        void SetupTile(TileBase tile)
        {
            var room = GetComponentsInChildren<RoomTilemap>().ToList().Find(t => t.name == "Preview");
            room.Tilemap.SetTile(_tileCell, tile);
        }

        /// <summary>
        /// The existing instance is reused only when the same prefab is asked for again and the
        /// last instance is of type T; anything else destroys it and instantiates anew. `DontSave`
        /// keeps the instance out of saved scenes.
        /// </summary>
        T SetupPrefab<T>(T prefab) where T : Component
        {
            if (_lastPrefab == prefab && _lastInstance is T lastInstance)
            {
                return lastInstance;
            }

            ClearPrefabInstance();
            _lastPrefab = prefab;

            var instance = Instantiate(prefab, _root);
            instance.gameObject.hideFlags = HideFlag;
            _lastInstance = instance;
            return instance;
        }

        /// <summary>
        /// Also clears every child of `_root`, not just the tracked instance.
        /// </summary>
        void ClearPrefabInstance()
        {
            _lastInstance.SafeDestroyGO();
            _lastInstance = null;
            _lastPrefab = null;
            _root.ClearChildren();
        }

        /// <summary>
        /// Reads the first tile position found in the "Preview" tilemap into `_tileCell`; `First`
        /// throws if that tilemap holds no tiles.
        /// </summary>
        void GetUsedCell()
        {
            var room = GetComponentsInChildren<RoomTilemap>().ToList().Find(t => t.name == "Preview");
            _tileCell = room.Tilemap.EnumerateTilePositions().First().cell;
        }
    }
}
