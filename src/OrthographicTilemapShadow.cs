/*
 * Drives tilemap shadows in edit and play mode. Each component builds receiver data (a volume
 * texture, position and size lists, a material id and a channel mask), caster registrations from
 * the factory's volumes for its tilemap, and optional cached depth-map renderers. Rebuild requests
 * go through UpdateShadows into one static queue that every instance shares. A single coroutine
 * drains that queue and rebuilds one tilemap per frame. Factory and room changes call back through
 * cached delegates, which are hooked in Start and unhooked in OnDisable; OnDisable also restores
 * the material and drops registrations. Listeners are notified after each receiver rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rentetor.Helpers.Coroutines;
using Rentetor.MetalSlug.LevelBuilding;
using Rentetor.Tools;
using Rentetor.Tools.Extensions;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Rentetor.Rendering
{
    [ExecuteAlways()]
    public class OrthographicTilemapShadow : MonoBehaviour, IOrthographicVolumesCallback
    {
        [SerializeField]
        private RoomTilemap _tilemap;
        [SerializeField]
        private TilemapRenderer _renderer;
        [SerializeField]
        private OrthographicShadowFactory _factory;
        [SerializeField]
        private OrthographicShadowReceiver _receiver;
        [SerializeField]
        private OrthographicShadowCaster _caster;
        [SerializeField, Tooltip("This bool is editor only, prevent test room to try to generate shadow during in editor play")]
        public bool _editorShadowEditorRoom;

        [SerializeField]
        private bool _useSpecialMaterial = false;
        [SerializeField]
        private Material _specialMaterial;

        [SerializeField]
        private bool _castShadow;
        [SerializeField]
        private bool _receiveShadow;
        [SerializeField]
        private bool _floorElevation;
        public bool _simplifiedShadow;

        /// <summary>
        /// Stays -1 until RegisterShadow on the receiver hands back an id.
        /// </summary>
        private int _tilemapID = -1;
        /// <summary>
        /// Set at the end of the first Start. Unity runs OnEnable before Start on the first enable,
        /// so OnEnable replays Start only for later re-enables.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Filled by the factory from the receiver volumes on each receiver rebuild; the capacity
        /// only presizes the list.
        /// </summary>
        private List<Vector4> _positions = new List<Vector4>(350);
        private List<Vector4> _sizes = new List<Vector4>(350);

        private Material _shadowMaterialInstance;
        private Action _onFactoryChangeCallback;
        private Action _onRoomChangeCallback;

        private OrthographicShadowProcessor.SShadowReceiverData _shadowData;
        private OrthographicTilemapDepthMapRenderer _baseDepthMapRenderer;
        private OrthographicTilemapDepthMapRenderer _simpleDepthMapRenderer;

        private List<IShadowListener> _listeners;
        /// <summary>
        /// Shared by all instances, so rebuild requests from many tilemaps are spread out at one
        /// per frame.
        /// </summary>
        private static Queue<OrthographicTilemapShadow> _queue;

        private Material ShadowMaterialInstance
        {
            // Lazily copies the factory's tilemap shadow material. On every read it puts the copy
            // back on the renderer if something else, such as ClearShadowReceiver, replaced it. It
            // returns null when the renderer or factory is missing, so callers check both first.
            get
            {
                if (_renderer == null || _factory == null) return null;
                if (_shadowMaterialInstance == null)
                {
                    _shadowMaterialInstance = new Material(_factory.TilemapShadowMaterial)
                    {
                        name = _factory.TilemapShadowMaterial.name + " " + name + " (instance)"
                    };
                }
                if (_renderer.sharedMaterial != _shadowMaterialInstance) _renderer.sharedMaterial = _shadowMaterialInstance;
                return _shadowMaterialInstance;
            }
        }

        /// <summary>
        /// Cached so that Register passes the same delegate instance when adding and when removing.
        /// A fresh lambda on each call would not match the one that was registered.
        /// </summary>
        private Action OnFactoryChangeCallback => _onFactoryChangeCallback ??= () => OnFactoryChange();
        private Action OnRoomChangeCallback => _onRoomChangeCallback ??= () => OnRoomChange();
        private static Queue<OrthographicTilemapShadow> Queue => _queue ??= new(50);
        private List<IShadowListener> Listeners => _listeners ??= new List<IShadowListener>(5);

        private static WaitForRentetorCoroutine ProcessShadowsRoutine { get; set; }
        public Renderer Renderer => _renderer;
        public Tilemap UnityTilemap => _tilemap.Tilemap;

        internal OrthographicShadowProcessor.SShadowReceiverData ShadowData => _shadowData;

        internal List<Vector4> Positions => _positions;
        internal List<Vector4> Sizes => _sizes;
        internal int TilemapID => _tilemapID;

        public float TilemapFloatId => _receiver.GetFloatId(_tilemapID);

        public bool CastShadow
        {
            get => _castShadow;
            // Re-registers or clears the caster at once, and only when the value actually changes.
            set
            {
                if (_castShadow == value) return;
                _castShadow = value;
                UpdateShadowCaster();
            }
        }
        public bool ReceiveShadow
        {
            get => _receiveShadow;
            // Changing this or FloorElevation rebuilds the receiver data immediately, including
            // the depth map.
            set
            {
                if (_receiveShadow == value) return;
                _receiveShadow = value;
                UpdateShadowReceiver();
            }
        }
        public bool FloorElevation
        {
            get => _floorElevation;
            set
            {
                if (_floorElevation == value) return;
                _floorElevation = value;
                UpdateShadowReceiver();
            }
        }
        public bool SimplifiedShadow
        {
            get { return _simplifiedShadow; }
            // Only stores the value; every receiver rebuild overwrites it with the result of the
            // factory's Fill.
            set
            {
                if (_simplifiedShadow != value)
                {
                    _simplifiedShadow = value;
                }
            }
        }

        /// <summary>
        /// Queues this tilemap once, since Contains prevents duplicates while it waits. The shared
        /// coroutine starts only if none is running, so calls from many components merge into one
        /// per-frame pass.
        /// </summary>
        public void UpdateShadows()
        {
            if (!Queue.Contains(this)) Queue.Enqueue(this);
            if (ProcessShadowsRoutine.IsNullOrStopped())
            {
                ProcessShadowsRoutine = CoroutineHelper.StartCoroutine(ProcessUpdateShadowsQueue());
            }
        }
        /// <summary>
        /// Scans every cell of the tilemap's cellBounds and unions the world rectangles of the
        /// sprites drawn there. When no cell has a sprite it returns false, leaving min at
        /// +infinity and max at -infinity.
        /// </summary>
        internal bool GetMinMaxBounds(out Vector2 min, out Vector2 max)
        {
            var tilemap = UnityTilemap;
            var bounds = tilemap.cellBounds;

            min = new Vector3(Mathf.Infinity, Mathf.Infinity);
            max = new Vector3(Mathf.NegativeInfinity, Mathf.NegativeInfinity);
            var hasBound = false;

            int xMin = bounds.xMin, xMax = bounds.xMax;
            int yMin = bounds.yMin, yMax = bounds.yMax;
            int zMin = bounds.zMin, zMax = bounds.zMax;

            for (var x = xMin; x < xMax; x++)
            {
                for (int y = yMin; y < yMax; y++)
                {
                    for (int z = zMin; z < zMax; z++)
                    {
                        var sprite = tilemap.GetSprite(new Vector3Int(x, y, z));
                        if (sprite == null) continue;
                        var center = tilemap.GetCellCenterWorld(new Vector3Int(x, y, z));
                        var pivot = sprite.pivot;
                        var size = sprite.bounds.size;
                        // The pivot as a fraction of the sprite rect, used to split the sprite's
                        // world size around the cell center. Example: pivot (8,0) in a 16x16 rect
                        // gives (0.5,0); with a 1x1 world size and center (2,3), the tile spans
                        // (1.5,3) to (2.5,4).
                        var pivotRatio = new Vector3(pivot.x / sprite.rect.size.x, pivot.y / sprite.rect.size.y);

                        var tileMin = center - new Vector3(pivotRatio.x * size.x, pivotRatio.y * size.y);
                        var tileMax = center + new Vector3((1f - pivotRatio.x) * size.x, (1f - pivotRatio.y) * size.y);

                        hasBound = true;

                        min.x = Mathf.Min(min.x, tileMin.x);
                        min.y = Mathf.Min(min.y, tileMin.y);
                        max.x = Mathf.Max(max.x, tileMax.x);
                        max.y = Mathf.Max(max.y, tileMax.y);
                    }
                }
            }

            return hasBound;
        }

        /// <summary>
        /// Removing first keeps each listener in the list at most once; toggle false only removes
        /// it.
        /// </summary>
        public void Listen(IShadowListener listener, bool toggle)
        {
            Listeners.Remove(listener);
            if (toggle) Listeners.Add(listener);
        }

        private void Start()
        {
            // With depth caching on load, the full rebuild, depth map included, is deferred to the
            // queue. Otherwise the receiver data is built right away without the depth map, and
            // the caster is registered.
            if (_factory.BuildDepthCacheOnRoomLoad) UpdateShadows();
            else
            {
                UpdateShadowReceiver(true);
                UpdateShadowCaster();
            }
            // Hooks factory and room changes after the first build, so later edits requeue this
            // tilemap.
            Register(true);
            _started = true;
        }
        /// <summary>
        /// Start covers the first enable; a later one restores what OnDisable removed.
        /// </summary>
        private void OnEnable()
        {
            if (_started) Start();
        }
        private void OnDisable()
        {
            // Unhooks the callbacks, then restores the renderer's material and drops the receiver
            // and caster registrations.
            Register(false);
            ClearShadowReceiver();
            ClearShadowCaster();
        }

        private void GenerateDepthMap()
        {
            // Unity's == treats a destroyed component as null, so renderers removed by
            // ClearShadowReceiver are rebuilt here with a type taken from the current flags.
            // FloorElevation wins over SimplifiedShadow, and only the simplified case gets a
            // second, simple-shade renderer.
            if (_baseDepthMapRenderer == null)
            {
                var goBase = new GameObject(name + "_Cached_DepthMap");
                _baseDepthMapRenderer = goBase.AddComponent<OrthographicTilemapDepthMapRenderer>();

                if (FloorElevation)
                    _baseDepthMapRenderer.Type = OrthographicTilemapDepthMapRenderer.ETilemapShadowType.Floor;
                else if (SimplifiedShadow)
                {
                    _baseDepthMapRenderer.Type = OrthographicTilemapDepthMapRenderer.ETilemapShadowType.NormalWithSimpleShade;

                    var goTemporaryLayer = new GameObject(name + "_Cached_SimpleDepthMap");
                    _simpleDepthMapRenderer = goTemporaryLayer.AddComponent<OrthographicTilemapDepthMapRenderer>();
                    _simpleDepthMapRenderer.Type = OrthographicTilemapDepthMapRenderer.ETilemapShadowType.SimpleShade;
                }
                else
                    _baseDepthMapRenderer.Type = OrthographicTilemapDepthMapRenderer.ETilemapShadowType.Normal;
            }

            // Bounds and the depth texture go on the material only when the base map was produced.
            // The bounds are converted from world space to this transform's local space and packed
            // as (minX, minY, maxX, maxY).
            if (GenerateDepthMap(_baseDepthMapRenderer))
            {
                var mat = ShadowMaterialInstance;
                if (GetMinMaxBounds(out var min, out var max))
                {
                    Vector2 min2 = transform.InverseTransformPoint(new Vector2(min.x, min.y));
                    Vector2 max2 = transform.InverseTransformPoint(new Vector2(max.x, max.y));
                    mat.SetVector(OrthographicShadowFactory.BoundsID, new Vector4(min2.x, min2.y, max2.x, max2.y));
                }
                mat.SetTexture(OrthographicShadowFactory.DepthMapID, _baseDepthMapRenderer.GetTexture());
            }
            // The simple-shade map is regenerated separately, and its result is not checked.
            if (_simpleDepthMapRenderer != null)
            {
                GenerateDepthMap(_simpleDepthMapRenderer);
            }
        }

        /// <summary>
        /// Activates the renderer's GameObject for generation and deactivates it again if the
        /// provider reports failure, so a failed map stays hidden.
        /// </summary>
        private bool GenerateDepthMap(OrthographicTilemapDepthMapRenderer renderer)
        {
            renderer.gameObject.SetActive(true);
            if (!_factory.TilemapDepthMapProvider.Generate(this, renderer, _factory, 10f))
            {
                renderer.gameObject.SetActive(false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives both depth-map renderers the same float id that the receiver material gets,
        /// skipping any renderer that is absent.
        /// </summary>
        private void UpdateDepthMapId()
        {
            var id = _receiver.GetFloatId(_tilemapID);

            _baseDepthMapRenderer.Safe()?.SetId(id);
            _simpleDepthMapRenderer.Safe()?.SetId(id);
        }

        private void Register(bool toggle)
        {
            // Tolerates a missing factory or tilemap reference instead of failing during enable or
            // disable.
            _factory.Safe()?.Listen(OnFactoryChangeCallback, toggle);
            _tilemap.Safe()?.Listen(OnRoomChangeCallback, toggle);
        }

        private void OnFactoryChange() => UpdateShadows();
        private void OnRoomChange() => UpdateShadows();

        /// <summary>
        /// Rebuilds the receiver state, or clears it when shadows are globally off, a reference is
        /// missing or receiving is off. partialGeneration skips the depth map, as Start does when
        /// depth caching on load is off.
        /// </summary>
        private void UpdateShadowReceiver(bool partialGeneration = false)
        {
            if (!OrthographicShadowFactory.EnableShadows || _tilemap == null || _renderer == null || _factory == null || !ReceiveShadow)
            {
                ClearShadowReceiver();
                return;
            }

            // Read before the volume pass, so the renderer already uses the instance material that
            // the values below are written to.
            var mat = ShadowMaterialInstance;
            using (var volumes = PoolableList<SOrthographicShadowVolume>.Pool())
            {
                _factory.Fill(_tilemap, EShadowVolumeType.Receiver, volumes.List, out var simplifiedShadow);
                // Must be set before RegisterShadow, the channel mask choice and GenerateDepthMap,
                // because all three read it.
                SimplifiedShadow = simplifiedShadow;
                // Registration yields the id from which the material's float id and the depth-map
                // ids below are derived.
                _receiver.RegisterShadow(this, volumes.List, out _tilemapID,FloorElevation, SimplifiedShadow);
                var id = _receiver.GetFloatId(_tilemapID);


                mat.SetFloat(OrthographicShadowFactory.IdID, id);

                // The data texture from the previous build is kept, so the rebuild writes into it in place.
                _factory.BuildDataArray(volumes.List, ref _shadowData.texture);

                // Writes the same volumes a second time, this time into the position and size
                // lists that other code reads through Positions and Sizes.
                _factory.BuildDataArray(volumes.List, _positions, _sizes);

                // Simplified receivers read only the alpha channel; all others read only the red
                // channel.
                if (SimplifiedShadow)
                    mat.SetFloat(OrthographicShadowFactory.ChannelMaskID, OrthographicShadowFactory.AlphaChannelOnlyMask);
                else
                    mat.SetFloat(OrthographicShadowFactory.ChannelMaskID, OrthographicShadowFactory.RedChannelOnlyMask);

                mat.SetTexture(OrthographicShadowFactory.PositionID, _shadowData.texture);
                // The volume count for the shader, matching the list just written into the
                // texture.
                mat.SetInt(OrthographicShadowFactory.QuantityID, volumes.List.Count);
            }

            if (!partialGeneration) GenerateDepthMap();

            // Runs even on partial generation, so existing depth maps pick up a changed id.
            UpdateDepthMapId();

            // Notified last, once the material, the data and the depth maps are current.
            foreach (var listener in Listeners)
            {
                listener.UpdateShadow();
            }
        }

        private void UpdateShadowCaster()
        {
            // Caster volumes are refilled and registered again on every call that passes this
            // check.
            if (!OrthographicShadowFactory.EnableShadows || _tilemap == null || _caster == null || _factory == null || !CastShadow)
            {
                ClearShadowCaster();
                return;
            }

            using (var volumes = PoolableList<SOrthographicShadowVolume>.Pool())
            {
                _factory.Fill(_tilemap, EShadowVolumeType.Caster, volumes.List);
                _caster.RegisterShadow(this, volumes.List);
            }
        }

        /// <summary>
        /// Restores the special material when it is enabled and assigned, and the factory default
        /// otherwise. It then unregisters and destroys the material instance and the depth-map
        /// objects, so the next ShadowMaterialInstance read creates a fresh copy.
        /// </summary>
        private void ClearShadowReceiver()
        {
            if (_renderer)
            {
                if (_useSpecialMaterial && _specialMaterial != null)
                {
                    _renderer.sharedMaterial = _specialMaterial;
                }
                else
                {
                    _renderer.sharedMaterial = _factory.DefaultMaterial;
                }

                
            }
            if (_receiver) _receiver.UnRegisterShadow(this);
            _shadowMaterialInstance.SafeDestroy();
            if (_baseDepthMapRenderer.IsNotNull()) _baseDepthMapRenderer.gameObject.SafeDestroy();
            if (_simpleDepthMapRenderer.IsNotNull()) _simpleDepthMapRenderer.gameObject.SafeDestroy();
        }

        private void ClearShadowCaster()
        {
            if (_caster) _caster.UnRegisterShadow(this);
        }

        private void CheckFlagsFloorElevation()
        {
            _simplifiedShadow = false;
            UpdateShadows();
        }
        private void CheckFlagsSimplifiedShadow()
        {
            _floorElevation = false;
            UpdateShadows();
        }

        public void UpdateVolumes()
        {
            UpdateShadows();
        }

        private static IEnumerator ProcessUpdateShadowsQueue()
        {
            // Ends when shadows are off or nothing is queued; any remaining entries stay queued
            // until a later UpdateShadows restarts the routine.
            if (!OrthographicShadowFactory.EnableShadows || Queue.IsNullOrEmpty()) yield break;
            var currentTilemap = Queue.Dequeue();
            // A tilemap disabled while queued was cleared by OnDisable and stays so.
            if (currentTilemap && currentTilemap.isActiveAndEnabled)
            {
                // Receiver before caster, the same order Start uses.
                currentTilemap.UpdateShadowReceiver();
                currentTilemap.UpdateShadowCaster();
            }

            // One tilemap per frame. The routine then re-enters itself for the next entry until
            // the queue is empty.
            yield return null;
            yield return ProcessUpdateShadowsQueue();
        }

        /// <summary>
        /// Exposes the running queue routine so callers can yield on it. It is null before the
        /// first UpdateShadows call.
        /// </summary>
        public static IEnumerator WaitForShadowProcessing()
        {
            return ProcessShadowsRoutine;
        }
    }
}
