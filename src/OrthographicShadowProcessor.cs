/*
 * Renders an orthographic shadow pass for the camera on this GameObject and answers cell
 * visibility queries from the sprite depth texture it leaves behind. EnableShadows registers
 * listeners and sets up visibility, and CreatePersistantRenderTargets must have created the
 * persistent sprite depth. Each frame, PreRenderShadow publishes camera globals and that depth
 * texture. PostRenderShadow then rebuilds dirty receiver and caster data, runs a chain of blits
 * over temporary targets, and merges the shadows into the active camera texture. Change callbacks
 * only set flags or the zoom level, so the rebuilds wait for the next PostRenderShadow.
 * DisableShadows reverses registration and releases targets, textures, materials and compute
 * buffers.
 */
using System;
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.U2D;
using Values;

namespace Rentetor.Rendering
{
    /// <summary>
    /// The attribute makes sure a CameraProcessor is on the same GameObject. Cam reads the Camera
    /// with GetComponent, so a Camera is expected there too.
    /// </summary>
    [RequireComponent(typeof(CameraProcessor))]
    class OrthographicShadowProcessor : MonoBehaviour
    {
        #region Properties & Fields
        //Inspector fields
        [SerializeField] OrthographicShadowFactory _factory = null;
        /// <summary>
        /// Source of caster volumes for UpdateCasterData. Register listens to it so that any change
        /// marks the caster data dirty.
        /// </summary>
        [SerializeField] OrthographicShadowCaster _shadowCaster = null;
        /// <summary>
        /// Source of receiver ids and volumes for UpdateReveivererData. Its change callback marks
        /// the receiver data dirty.
        /// </summary>
        [SerializeField] OrthographicShadowReceiver _shadowReceiver = null;
        /// <summary>
        /// When left unset, PixelPerfectCam fills it lazily from this GameObject.
        /// </summary>
        [SerializeField] PixelPerfectCamera _pixelPerfectCamera = null;
        /// <summary>
        /// CamToWorld rounds the camera position to the pixel grid when this is set, or when
        /// Factory.IsCalledInPlayMode is true.
        /// </summary>
        [SerializeField] bool _usePixelPerfectComponent = false;
        /// <summary>
        /// Pushed as the global camera distance in PreRenderShadow and set on the visibility shader
        /// for each query.
        /// </summary>
        [SerializeField] float _cameraDistance = 10;
        /// <summary>
        /// Buffer size used only while the zoom level is close.
        /// </summary>
        [SerializeField] Vector2Int _smallerShadowBufferResolution = new Vector2Int(320, 180);
        /// <summary>
        /// Buffer size for the normal and far zoom levels. It is also the fixed size of the
        /// persistent _spriteDepth.
        /// </summary>
        [SerializeField] Vector2Int _shadowBufferResolution = new Vector2Int(640, 360);
        [SerializeField] Vector2Int _SwitchFarShadowBufferResolution = new Vector2Int(320, 180);
        /// <summary>
        /// When assigned, its VisibilityQuery event is routed to CollectVisibilityFromDepthTexture
        /// while shadows are enabled.
        /// </summary>
        [SerializeField] CharacterVisibilityData _characterVisibilityData = null;
        [SerializeField] ComputeShader _visibilityShader = null;

        /// <summary>
        /// Watched through OnZoomChangeCallback. UpdateZoomTexture maps its value to an EzoomLevel
        /// band.
        /// </summary>
        [SerializeField] FloatValue _zoomFactor = null;

        //Render targets
        RenderTexture _shadowTarget = null;
        /// <summary>
        /// Persistent target that outlives each frame. It holds the last merged shadow depth for
        /// the next frame's shader globals and for visibility queries.
        /// </summary>
        RenderTexture _spriteDepth = null;
        /// <summary>
        /// This target and the three below are temporaries. They are taken in
        /// CreatePostRenderTargets and released at the end of each PostRenderShadow.
        /// </summary>
        RenderTexture _temporarydepth = null;
        RenderTexture _shadowTargetBis = null;
        RenderTexture _shadowTargetBisSpecialShadow = null;
        RenderTexture _shadowTargetSmallShadow = null;

        //Cache
        CameraProcessor _cameraProcessor = null;
        Material _casterMaterial = null;
        Material _shadowMergerMaterial = null;
        Material _scaleDownMaterial = null;
        Material _receiverMaterial = null;
        Material _receiverFloorMaterial = null;
        Material _receiverSimpleShadeMaterial = null;
        Material _receiverNormalWithSimpleMaterial = null;
        /// <summary>
        /// Preallocated for 350 entries. BuildDataArray fills these lists and they are sent as
        /// vector arrays to the caster material.
        /// </summary>
        List<Vector4> _casterPositions = new List<Vector4>(350);
        List<Vector4> _casterSizes = new List<Vector4>(350);
        int _casterAmount = 0;
        Action _onShadowCasterChangeCallback = null;
        Action _onShadowReceiverChangeCallback = null;
        /// <summary>
        /// Receiver data keyed by receiver id. Access goes through TilemapShadowReceiverDatas,
        /// which creates the dictionary on first use.
        /// </summary>
        Dictionary<int, SShadowReceiverData> _tilemapShadowReceiverDatas = null;
        /// <summary>
        /// Scratch dictionary used only to reorder entries while rebuilding receiver data.
        /// </summary>
        Dictionary<int, SShadowReceiverData> tilemapReceiverCopy = new Dictionary<int, SShadowReceiverData>();
        /// <summary>
        /// Both flags start true, so the first PostRenderShadow builds caster and receiver data
        /// even with no change event.
        /// </summary>
        bool _isCasterDirty = true;
        bool _isReceiverDirty = true;

        /// <summary>
        /// Stays normal until the zoom callback computes a different band.
        /// </summary>
        EzoomLevel _currentZoomLevel = EzoomLevel.normal;

        /// <summary>
        /// Divisors for the dispatch group counts in CollectVisibilityFromDepthTexture. For 10
        /// cells this gives ceil(10/4) = 3 compare groups and ceil(10/32) = 1 compute group.
        /// </summary>
        static int _compareThreadGroupSize = 4;
        static int _computeThreadGroupSize = 32;

        bool _capturePending = false;
        RenderTexture _captureTexture = null;
        Camera _cachedCamera = null;

        /// <summary>
        /// Cell capacity of the current compute buffers. The buffers are rebuilt only when a query
        /// brings more cells than this.
        /// </summary>
        int _listLenght = 0;

        /// <summary>
        /// Cell world positions handed to the visibility shader. Its length equals _listLenght.
        /// </summary>
        Vector4[] _cellsCoords;

        int _compareCellsKernel;
        int _computeCellsKernel;

        /// <summary>
        /// GPU result buffers, one element per cell, read back into the matching output arrays
        /// below.
        /// </summary>
        ComputeBuffer resultVisibilityProportionBuffer;
        ComputeBuffer resultVisibilityTypeBuffer;
        ComputeBuffer resultVisibilityCellPositionX;
        ComputeBuffer resultVisibilityCellPositionY;
        ComputeBuffer resultVisibilityCellPositionZ;
        /// <summary>
        /// Intermediate buffers, one element per cell per sample. The compare kernel writes them
        /// and the compute kernel reads them.
        /// </summary>
        ComputeBuffer passThroughDataVisibility;
        ComputeBuffer passThroughDataOutOfScreeny;
        ComputeBuffer passThroughDataOutOfRange;

        int[] resultVisibilityTypeOutput;
        float[] resultVisibilityProportionOutput;
        int[] resultVisibilityCellPositionXOutput;
        int[] resultVisibilityCellPositionYOutput;
        int[] resultVisibilityCellPositionZOutput;

        // Tilemap Shadow Processors
        OrthographicTilemapShadowBasicProcessor _tilemapShadowBasicProcessor;
        OrthographicTilemapShadowOptimizedProcessor _tilemapShadowOptimizedProcessor;

        Action _onZoomChangeCallback;

        /// <summary>
        /// The delegate is created once and cached, so Register hands the same instance to Listen
        /// when it subscribes and when it unsubscribes.
        /// </summary>
        Action OnShadowCasterChangeCallback => _onShadowCasterChangeCallback ?? (_onShadowCasterChangeCallback = () => OnShadowCasterChange());

        Action OnShadowReceiverChangeCallback => _onShadowReceiverChangeCallback ?? (_onShadowReceiverChangeCallback = () => OnShadowReceiverChange());

        /// <summary>
        /// Created on first access and never set back to null. ClearDataTextures only empties it.
        /// </summary>
        Dictionary<int, SShadowReceiverData> TilemapShadowReceiverDatas => _tilemapShadowReceiverDatas ?? (_tilemapShadowReceiverDatas = new Dictionary<int, SShadowReceiverData>());

        Action OnZoomChangeCallback => _onZoomChangeCallback ?? (_onZoomChangeCallback = UpdateZoomTexture);

        /// <summary>
        /// Static, so the flag is shared by every instance. It picks which tilemap processor
        /// PostRenderShadow uses, and the choice is made again each frame.
        /// </summary>
        public static bool UseOptimizedShadows { get; set; } = true;

        #endregion Properties & Fields

        #region Enums
        /// <summary>
        /// Zoom bands set in UpdateZoomTexture. A factor below 0.6 is close, above 1.8 is far, and
        /// anything else is normal.
        /// </summary>
        enum EzoomLevel
        {
            close,
            normal,
            far,
        }
        #endregion Enums

        #region Structs

        /// <summary>
        /// Per-receiver entry: the receiver object, its type, and a data texture built by the
        /// factory from the receiver's volumes.
        /// </summary>
        internal struct SShadowReceiverData
        {
            public UnityEngine.Object receiver;
            public Texture2D texture;
            public EShadowReceiverType type;
        }

        #endregion Structs

        #region Properties & Fields
        /// <summary>
        /// The getter logs an error and disables this component when no factory is assigned. The
        /// setter ignores null, so an assigned factory cannot be cleared through it.
        /// </summary>
        public OrthographicShadowFactory Factory
        {
            get
            {
                if (_factory)
                    return _factory;
                else
                {
                    Debug.LogError("ShadowCaser has no reference to manager", this);
                    enabled = false;
                    return null;
                }
            }
            set
            {
                if (value != null)
                    _factory = value;
            }
        }

        /// <summary>
        /// Reads the component from this GameObject on every access while the field is still null.
        /// </summary>
        private PixelPerfectCamera PixelPerfectCam
        {
            get
            {
                if (_pixelPerfectCamera)
                    return _pixelPerfectCamera;

                else
                    _pixelPerfectCamera = gameObject.GetComponent<PixelPerfectCamera>();

                return _pixelPerfectCamera;
            }
        }

        /// <summary>
        /// Each material property creates its material from the factory on first use after a clear.
        /// ClearMaterials destroys the material and nulls the field, so the next access builds it
        /// again.
        /// </summary>
        Material CasterMaterial
        {
            get
            {
                if (_casterMaterial == null)
                    _casterMaterial = Factory.GetCasterMaterial();

                return _casterMaterial;
            }
        }

        Material ShadowMergerMaterial
        {
            get
            {
                if (_shadowMergerMaterial == null)
                    _shadowMergerMaterial = Factory.GetShadowMergerMaterial();

                return _shadowMergerMaterial;
            }
        }

        Material ScaleDownMaterial
        {
            get
            {
                if (_scaleDownMaterial == null)
                    _scaleDownMaterial = Factory.GetShadowScaleDownMaterial();

                return _scaleDownMaterial;
            }
        }

        Material ReceiverMaterial
        {
            get
            {
                if (_receiverMaterial == null)
                    _receiverMaterial = Factory.GetShadowReceiverMaterial();

                return _receiverMaterial;
            }
        }

        Material ReceiverFloorMaterial
        {
            get
            {
                if (_receiverFloorMaterial == null)
                    _receiverFloorMaterial = Factory.GetShadowReceiverFloorMaterial();

                return _receiverFloorMaterial;
            }
        }

        Material ReceiverSimpleShadeMaterial
        {
            get
            {
                if (_receiverSimpleShadeMaterial == null)
                    _receiverSimpleShadeMaterial = Factory.GetShadowReceiverSimpleMaterial();

                return _receiverSimpleShadeMaterial;
            }
        }

        Material ReceiverNormalWithSimpleMaterial
        {
            get
            {
                if (_receiverNormalWithSimpleMaterial == null)
                    _receiverNormalWithSimpleMaterial = Factory.GetShadowReceiverNormalWithSimpleMaterial();

                return _receiverNormalWithSimpleMaterial;
            }
        }

        /// <summary>
        /// Filled with GetComponent on first use. PreRenderShadow replaces it with the camera it is
        /// given.
        /// </summary>
        Camera Cam
        {
            get
            {
                if (_cachedCamera == null)
                    _cachedCamera = GetComponent<Camera>();

                return _cachedCamera;
            }
        }
        #endregion Properties & Fields


        #region Public API

        /// <summary>
        /// Destroys each receiver's data texture and then empties the dictionary. It does nothing
        /// if the dictionary was never created.
        /// </summary>
        public void ClearDataTextures()
        {
            if (_tilemapShadowReceiverDatas == null)
                return;

            foreach (var pair in _tilemapShadowReceiverDatas)
                pair.Value.texture.SafeDestroy();

            _tilemapShadowReceiverDatas.Clear();
        }

        /// <summary>
        /// Destroys the cached materials and nulls their fields, so the property getters recreate
        /// them from the factory.
        /// </summary>
        public void ClearMaterials()
        {
            _casterMaterial.SafeDestroy();
            _casterMaterial = null;

            _receiverMaterial.SafeDestroy();
            _receiverMaterial = null;

            _receiverFloorMaterial.SafeDestroy();
            _receiverFloorMaterial = null;

            _receiverSimpleShadeMaterial.SafeDestroy();
            _receiverSimpleShadeMaterial = null;

            _scaleDownMaterial.SafeDestroy();
            _scaleDownMaterial = null;

            _shadowMergerMaterial.SafeDestroy();
            _shadowMergerMaterial = null;
        }

        /// <summary>
        /// Marking both caster and receiver as dirty forces a full rebuild on the first
        /// PostRenderShadow after enabling. The basic processor takes the receiver materials again,
        /// as ClearMaterials destroyed the ones it had.
        /// </summary>
        internal void EnableShadows()
        {
            InitBasicProcessor();
            Register(true);
            OnShadowCasterChange();
            OnShadowReceiverChange();

            // The visibility query is subscribed only when visibility data is assigned.
            // DisableShadows unsubscribes it the same way.
            if (_characterVisibilityData)
            {
                _characterVisibilityData.VisibilityQuery += CollectVisibilityFromDepthTexture;
            }
            // Looks up kernel indices only. The compute buffers are built later, on the first
            // query that needs them.
            InitialiseVisibilityFromDepth();
        }

        internal void DisableShadows()
        {
            // Listeners are removed first, so no change callback fires while the data and
            // materials are being torn down.
            Register(false);
            ClearPersistantRenderTargets();
            ClearPostRenderTargets();
            ClearDataTextures();
            ClearMaterials();

            // Turned off globally because the receiver data it depends on has just been cleared.
            Shader.DisableKeyword("RECEIVER_ACTIVE");

            if (_characterVisibilityData)
            {
                _characterVisibilityData.VisibilityQuery -= CollectVisibilityFromDepthTexture;
            }
            ClearVisibilityFromDepth();
        }

        /// <summary>
        /// Publishes globals for the shader passes of this frame. The sprite depth bound here is
        /// the one written by the previous PostRenderShadow.
        /// </summary>
        internal void PreRenderShadow(RenderTexture shadowRenderTarget, Camera cam)
        {
            _cachedCamera = cam;

            Shader.SetGlobalTexture(OrthographicShadowFactory.SpriteDepthID, _spriteDepth);
            var halfHeight = cam.orthographicSize;
            Shader.SetGlobalFloat(OrthographicShadowFactory.CamDistanceID, _cameraDistance);
            // Half width and half height of the orthographic view. For orthographicSize 5 and
            // aspect 16/9 this is about (8.89, 5, 0, 0).
            Shader.SetGlobalVector(OrthographicShadowFactory.CamParameterID, new Vector4(halfHeight * cam.aspect, halfHeight, 0, 0));
            Shader.SetGlobalMatrix(OrthographicShadowFactory.CamToWorldID, CamToWorld(cam));
            Shader.SetGlobalTexture(OrthographicShadowFactory.CustomDepthID, shadowRenderTarget);

            // The count reflects data from the last rebuild. A pending receiver change is only
            // applied in PostRenderShadow.
            if (TilemapShadowReceiverDatas.Count > 0)
                Shader.EnableKeyword("RECEIVER_ACTIVE");
            else
                Shader.DisableKeyword("RECEIVER_ACTIVE");
        }

        internal void PostRenderShadow(RenderTexture shadowRenderTarget, RenderTexture colorRenderTarget, RenderTexture cameraActiveRenderTexture)
        {
            // Rebuilds happen here, before any target is created, so the passes below see the
            // current receiver textures and caster arrays.
            if (CheckIfReceiverDirty())
                UpdateReveivererData();

            if (CheckCasterDirty())
                UpdateCasterData();

            // The zoom level chooses the buffer size and the merger keyword before the temporaries
            // are allocated at that size.
            SetBufferCasterResolutionAndOffset(out Vector2Int bufferSize);
            CreatePostRenderTargets(bufferSize);

            var casterMaterial = CasterMaterial;

            // Without a caster material, every pass is skipped, but the temporaries are still
            // released at the end.
            if (casterMaterial)
            {
                UpdateLightDirection(casterMaterial);

                var receiverShader = ReceiverMaterial;
                // Low resolution depth render
                Graphics.Blit(shadowRenderTarget, _shadowTarget, ScaleDownMaterial, 0);

                // Both helper targets are cleared with the previous active target restored
                // afterwards, so later rendering is not redirected.
                var prevRenderTarget = RenderTexture.active;
                RenderTexture.active = _shadowTargetBis;
                GL.Clear(true, true, Color.clear);

                RenderTexture.active = _shadowTargetBisSpecialShadow;
                GL.Clear(true, true, Color.clear);

                RenderTexture.active = prevRenderTarget;


                // The processor receives this frame's temporary targets, which are released at the
                // end of this method. It must not keep them past Execute.
                var tilemapProcessor = CurrentTilemapShadowProcessor;
                if (tilemapProcessor != null)
                {
                    // Fill shadow processor with the current state
                    tilemapProcessor.TilemapShadowReceiverDatas = TilemapShadowReceiverDatas;
                    tilemapProcessor.ShadowTarget = _shadowTarget;
                    tilemapProcessor.ShadowTargetBis = _shadowTargetBis;
                    tilemapProcessor.ShadowTargetBisSpecialShadow = _shadowTargetBisSpecialShadow;
                    tilemapProcessor.TemporaryDepth = _temporarydepth;

                    // Render the receiver shadows on the low resolution target
                    tilemapProcessor.Execute();
                }

                // High resolution depth render
                Graphics.Blit(_shadowTarget, _shadowTargetBis, receiverShader, 2);

                // Pass 3 combines _shadowTargetBis with the special shadow target the tilemap step
                // wrote into.
                casterMaterial.SetTexture(OrthographicShadowFactory.SecondaryShadowID, _shadowTargetBisSpecialShadow);
                Graphics.Blit(_shadowTargetBis, _shadowTarget, casterMaterial, 3);

                // The combined depth is copied into the persistent target before caster shadows
                // are drawn. Blit rescales it when the close-zoom buffer is smaller than
                // _spriteDepth.
                Graphics.Blit(_shadowTarget, _spriteDepth);

                // Render caster shadows above
                RenderCasterShadows(_shadowTarget, _shadowTargetBis, casterMaterial);


                // Pass 0 of the merger composites the finished shadow texture over the color
                // target into the camera's active texture.
                var shadowMergerMaterial = ShadowMergerMaterial;
                shadowMergerMaterial.SetTexture(OrthographicShadowFactory.ShadowTextureID, _shadowTarget);
                Graphics.Blit(colorRenderTarget, cameraActiveRenderTexture, shadowMergerMaterial, 0);
            }

            ClearPostRenderTargets();
        }

        /// <summary>
        /// Must run before PreRenderShadow and PostRenderShadow, which both read _spriteDepth. It
        /// is paired with ClearPersistantRenderTargets.
        /// </summary>
        internal void CreatePersistantRenderTargets()
        {
            _spriteDepth = RenderTexture.GetTemporary(_shadowBufferResolution.x, _shadowBufferResolution.y, 24, RenderTextureFormat.ARGBHalf);
            _spriteDepth.anisoLevel = 0;
            _spriteDepth.filterMode = FilterMode.Point;
            _spriteDepth.name = "Orthographic shadow spriteDepth";
        }

        /// <summary>
        /// Releases the target only if one exists, so calling it twice is harmless.
        /// </summary>
        internal void ClearPersistantRenderTargets()
        {
            if (_spriteDepth)
            {
                RenderTexture.ReleaseTemporary(_spriteDepth);
                _spriteDepth = null;
            }
        }

        #endregion Public API

        #region Unity API
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so the field is
        /// prefilled from this GameObject.
        /// </summary>
        void Reset()
        {
            _pixelPerfectCamera = gameObject.GetComponent<PixelPerfectCamera>();
        }

        void Awake()
        {
            InitBasicProcessor();
            InitOptimisedProcessor();
        }

        /// <summary>
        /// Reading the material properties builds the materials from the factory. EnableShadows
        /// calls this again after ClearMaterials has destroyed the previous ones.
        /// </summary>
        void InitBasicProcessor()
        {
            _tilemapShadowBasicProcessor = new OrthographicTilemapShadowBasicProcessor();
            _tilemapShadowBasicProcessor.ReceiverMaterial = ReceiverMaterial;
            _tilemapShadowBasicProcessor.ReceiverFloorMaterial = ReceiverFloorMaterial;
            _tilemapShadowBasicProcessor.ReceiverSimpleShadeMaterial = ReceiverSimpleShadeMaterial;
            _tilemapShadowBasicProcessor.ReceiverNormalWithSimpleMaterial = ReceiverNormalWithSimpleMaterial;
        }

        /// <summary>
        /// The optimized processor is set up once in Awake with this GameObject's camera.
        /// </summary>
        void InitOptimisedProcessor()
        {
            _tilemapShadowOptimizedProcessor = new OrthographicTilemapShadowOptimizedProcessor();
            _tilemapShadowOptimizedProcessor.Init(Cam);
        }

        OrthographicTilemapShadowProcessor CurrentTilemapShadowProcessor => UseOptimizedShadows ? _tilemapShadowOptimizedProcessor : _tilemapShadowBasicProcessor;

        /// <summary>
        /// The same toggle adds or removes all three listeners, using the cached delegates.
        /// </summary>
        void Register(bool toggle)
        {
            _shadowCaster.Listen(this, OnShadowCasterChangeCallback, toggle);
            _shadowReceiver.Listen(this, OnShadowReceiverChangeCallback, toggle);
            _zoomFactor.Listen(this, OnZoomChangeCallback, toggle);
        }

        /// <summary>
        /// Only marks the data dirty. The rebuild waits for the next PostRenderShadow.
        /// </summary>
        void OnShadowCasterChange()
        {
            _isCasterDirty = true;
        }

        void OnShadowReceiverChange()
        {
            _isReceiverDirty = true;
        }
        #endregion Unity API


        #region Private mechanism

        /// <summary>
        /// Pixel snapping applies in play mode, or whenever the inspector flag is set.
        /// </summary>
        Matrix4x4 CamToWorld(Camera cam)
        {
            return CamToWorld(cam, Factory.ShadowCameraDirection, Factory.IsCalledInPlayMode || _usePixelPerfectComponent, PixelPerfectCam);
        }

        /// <summary>
        /// The transpose inverts the shadow direction rotation, and the third row is negated. The
        /// camera position is written into the bottom row, not the translation column. Converting
        /// Vector3 to Vector4 sets w to 0.
        /// </summary>
        public static Matrix4x4 CamToWorld(Camera cam, Vector3 shadowCameraDirection, bool usePixelPerfectComponent, PixelPerfectCamera pixelPerfectCamera = null)
        {
            var m = Matrix4x4.Rotate(Quaternion.Euler(shadowCameraDirection.x, shadowCameraDirection.y, shadowCameraDirection.z));
            m = m.transpose;
            m.SetRow(2, -m.GetRow(2));
            if (usePixelPerfectComponent)
            {
                m.SetRow(3, pixelPerfectCamera.RoundToPixel(cam.transform.position));
            }
            else
            {
                m.SetRow(3, cam.transform.position);
            }
            return m;
        }

        bool CheckIfReceiverDirty()
        {
            return _isReceiverDirty;
        }

        /// <summary>
        /// Works in three phases: drop entries whose id the receiver no longer has, rebuild data
        /// for every current id, then re-add entries grouped by type.
        /// </summary>
        void UpdateReveivererData()
        {
            var texturesAndShapes = TilemapShadowReceiverDatas;

            // Keys are copied into a pooled list because removing from a dictionary while
            // enumerating it throws.
            using (var keys = PoolableList<int>.Pool(texturesAndShapes.Keys))
            {
                foreach (var key in keys.List)
                {
                    if (!_shadowReceiver.HasId(key))
                    {
                        // The texture is destroyed before the entry is removed, so the GPU
                        // resource does not outlive its entry.
                        texturesAndShapes[key].texture.SafeDestroy();
                        texturesAndShapes.Remove(key);
                    }
                }
            }

            using (var volumePool = PoolableList<SOrthographicShadowVolume>.Pool())
            {
                foreach (int key in _shadowReceiver.GetIds())
                {
                    // The pooled list is reused for each id, so it is emptied before every fill.
                    volumePool.List.Clear();

                    // When the id is new, data stays default with a null texture. The existing
                    // texture is passed by ref to BuildDataArray.
                    texturesAndShapes.TryGetValue(key, out var data);

                    _shadowReceiver.FillVolumes(key, volumePool.List, out data.type, out data.receiver);

                    _factory.BuildDataArray(volumePool.List, ref data.texture);

                    texturesAndShapes.AddOrReplace(key, data);
                }
            }

            // Entries are re-added in two passes, non-simplified first and simplified second. The
            // scratch copy is needed because the source dictionary is cleared before refilling.
            tilemapReceiverCopy.Clear();
            using (var keys = PoolableList<int>.Pool(texturesAndShapes.Keys))
            {
                foreach (var key in keys.List)
                {
                    var data = texturesAndShapes[key];
                    if (data.type != EShadowReceiverType.simplified)
                    {
                        tilemapReceiverCopy.Add(key, data);
                    }
                }
                foreach (var key in keys.List)
                {
                    var data = texturesAndShapes[key];
                    if (data.type == EShadowReceiverType.simplified)
                    {
                        tilemapReceiverCopy.Add(key, data);
                    }
                }

                // This is the same dictionary as texturesAndShapes, since the property created it
                // earlier in this method.
                _tilemapShadowReceiverDatas.Clear();
                foreach (var pair in tilemapReceiverCopy)
                {
                    _tilemapShadowReceiverDatas.Add(pair.Key, pair.Value);
                }
            }

            _isReceiverDirty = false;
        }

        bool CheckCasterDirty()
        {
            return _isCasterDirty;
        }

        void UpdateCasterData()
        {
            // The flag is cleared before the material check, so a missing caster material does not
            // retry the rebuild every frame.
            _isCasterDirty = false;

            var casterMat = CasterMaterial;
            if (casterMat == null)
                return;

            using (var pool = PoolableList<SOrthographicShadowVolume>.Pool())
            {
                _shadowCaster.FillShadowCasterData(pool.List);

                _factory.BuildDataArray(pool.List, _casterPositions, _casterSizes);

                 // The quantity is the number of volumes. With none, the shader gets 0 and the
                 // arrays are not set again.
                 _casterAmount =  pool.List.Count;

                casterMat.SetInt(OrthographicShadowFactory.QuantityID, _casterAmount);

                if (_casterPositions.Count > 0)
                {
                    casterMat.SetVectorArray(OrthographicShadowFactory.PositionsArrayID, _casterPositions);
                    casterMat.SetVectorArray(OrthographicShadowFactory.SizesArrayID, _casterSizes);
                }
            }
        }

        /// <summary>
        /// The rotation is a fraction of a full turn. At 0.25 and angle 0 the vector is (1, 0.1,
        /// 0), which normalizes to about (0.995, 0.0995, 0). The 0.1 keeps the y component above
        /// zero for any angle of 0 or more.
        /// </summary>
        void UpdateLightDirection(Material casterMaterial)
        {
            var lightRotation = casterMaterial.GetFloat(OrthographicShadowFactory.LightDirID);
            var lightAngle = casterMaterial.GetFloat(OrthographicShadowFactory.LightAngleID);
            var lightValue_X = Mathf.Sin(lightRotation * 2 * Mathf.PI);
            var lightValue_Y = Mathf.Cos(lightRotation * 2 * Mathf.PI);
            var lightDirection = new Vector3(lightValue_X, lightAngle * Mathf.PI + 0.1f, lightValue_Y).normalized;
            casterMaterial.SetVector(OrthographicShadowFactory.LightDirection, lightDirection);
        }

        /// <summary>
        /// Four targets of the same size in half-float format with point filtering. The point
        /// filtering keeps depth values from being blended between texels.
        /// </summary>
        void CreatePostRenderTargets(Vector2Int bufferSize)
        {
            _shadowTarget = RenderTexture.GetTemporary(bufferSize.x, bufferSize.y, 24, RenderTextureFormat.ARGBHalf);
            _shadowTarget.anisoLevel = 0;
            _shadowTarget.filterMode = FilterMode.Point;
            _shadowTarget.name = "Orthographic shadow shadow target";

            _shadowTargetBis = RenderTexture.GetTemporary(bufferSize.x, bufferSize.y, 24, RenderTextureFormat.ARGBHalf);
            _shadowTargetBis.anisoLevel = 0;
            _shadowTargetBis.filterMode = FilterMode.Point;
            _shadowTargetBis.name = "Orthographic shadow target bis";

            _shadowTargetBisSpecialShadow = RenderTexture.GetTemporary(bufferSize.x, bufferSize.y, 24, RenderTextureFormat.ARGBHalf);
            _shadowTargetBisSpecialShadow.anisoLevel = 0;
            _shadowTargetBisSpecialShadow.filterMode = FilterMode.Point;
            _shadowTargetBisSpecialShadow.name = "Orthographic shadow special target";

            _temporarydepth = RenderTexture.GetTemporary(bufferSize.x, bufferSize.y, 24, RenderTextureFormat.ARGBHalf);
            _temporarydepth.anisoLevel = 0;
            _temporarydepth.filterMode = FilterMode.Point;
            _temporarydepth.name = "Orthographic shadow spriteDepth for simpleShade";
        }

        /// <summary>
        /// Paired with CreatePostRenderTargets and called at the end of every PostRenderShadow.
        /// Each field is nulled after release.
        /// </summary>
        void ClearPostRenderTargets()
        {
            RenderTexture.ReleaseTemporary(_shadowTarget);
            _shadowTarget = null;

            RenderTexture.ReleaseTemporary(_shadowTargetBis);
            _shadowTargetBis = null;

            RenderTexture.ReleaseTemporary(_shadowTargetBisSpecialShadow);
            _shadowTargetBisSpecialShadow = null;


            RenderTexture.ReleaseTemporary(_temporarydepth);
            _temporarydepth = null;
        }

        /// <summary>
        /// Passes 0 and 1 both render from shadowTarget into shadowTargetBis. Pass 2 writes the
        /// result back into shadowTarget.
        /// </summary>
        private void RenderCasterShadows(RenderTexture shadowTarget, RenderTexture shadowTargetBis, Material casterMaterial)
        {
            Graphics.Blit(shadowTarget, shadowTargetBis, casterMaterial, 0);
            Graphics.Blit(shadowTarget, shadowTargetBis, casterMaterial, 1);
            Graphics.Blit(shadowTargetBis, shadowTarget, casterMaterial, 2);
        }

        private void RenderCasterShadowsSwitch(RenderTexture shadowTarget, RenderTexture shadowTargetBis, RenderTexture _shadowTargetSmallShadow, Material casterMaterial)
        {
            if (Factory.IsSwitchDocked)
            {
                casterMaterial.SetFloat(OrthographicShadowFactory.SwitchShadowOffsetID, 0);
                RenderCasterShadows(shadowTarget, shadowTargetBis, casterMaterial);
            }
            else
            {
                float switchShadowOffset = 1;
                if (_currentZoomLevel == EzoomLevel.far)
                    switchShadowOffset = 2.5f;

                casterMaterial.SetFloat(OrthographicShadowFactory.SwitchShadowOffsetID, switchShadowOffset);
                RenderCasterShadows(shadowTarget, _shadowTargetSmallShadow, casterMaterial);
            }


        }

        /// <summary>
        /// The band edges are exclusive. A factor of 0.6 or 1.8 stays normal, and 2.0 becomes far.
        /// </summary>
        private void UpdateZoomTexture()
        {
            var zoomFactor = _zoomFactor.SafeGetValue();
            EzoomLevel newLevel;
            if (zoomFactor < 0.6f)
            {
                newLevel = EzoomLevel.close;
            }
            else if(zoomFactor > 1.8f)
            {
                newLevel = EzoomLevel.far;
            }
            else
            {
                newLevel = EzoomLevel.normal;
            }

            if (newLevel != _currentZoomLevel)
            {
                _currentZoomLevel = newLevel;
            }
        }

        /// <summary>
        /// Called before the targets are allocated. Close zoom uses the smaller buffer. Far zoom
        /// keeps the normal size but enables COPYANDOFFSET on the merger.
        /// </summary>
        private void SetBufferCasterResolutionAndOffset(out Vector2Int bufferSize)
        {
            switch (_currentZoomLevel)
            {
                case EzoomLevel.close:
                    bufferSize = _smallerShadowBufferResolution;
                    ShadowMergerMaterial.SetVector(OrthographicShadowFactory.BufferHalfResolutionID, new Vector4(_smallerShadowBufferResolution.x, _smallerShadowBufferResolution.y, 0, 0));
                    ShadowMergerMaterial.DisableKeyword("COPYANDOFFSET");
                    break;
                case EzoomLevel.normal:
                    bufferSize = _shadowBufferResolution;
                    ShadowMergerMaterial.SetVector(OrthographicShadowFactory.BufferHalfResolutionID, new Vector4(_shadowBufferResolution.x, _shadowBufferResolution.y, 0, 0));
                    ShadowMergerMaterial.DisableKeyword("COPYANDOFFSET");
                    break;
                case EzoomLevel.far:
                    bufferSize = _shadowBufferResolution;
                    ShadowMergerMaterial.SetVector(OrthographicShadowFactory.BufferHalfResolutionID, new Vector4(_shadowBufferResolution.x, _shadowBufferResolution.y, 0, 0));
                    ShadowMergerMaterial.EnableKeyword("COPYANDOFFSET");
                    break;
                default:
                    bufferSize = _shadowBufferResolution;
                    ShadowMergerMaterial.SetVector(OrthographicShadowFactory.BufferHalfResolutionID, new Vector4(_shadowBufferResolution.x, _shadowBufferResolution.y, 0, 0));
                    ShadowMergerMaterial.DisableKeyword("COPYANDOFFSET");
                    break;
            }
        }

        /// <summary>
        /// Kernel lookup is skipped in batch mode.
        /// </summary>
        void InitialiseVisibilityFromDepth()
        {
            if (!Application.isBatchMode)
            {
                _compareCellsKernel = _visibilityShader.FindKernel("CompareParallel");
                _computeCellsKernel = _visibilityShader.FindKernel("computeParallel");
            }
        }

        /// <summary>
        /// All the buffers are created together, so checking one of them is enough. The capacity is
        /// reset so the next query rebuilds the buffers.
        /// </summary>
        void ClearVisibilityFromDepth()
        {
            if (resultVisibilityProportionBuffer != null)
            {
                resultVisibilityProportionBuffer.Release();
                resultVisibilityTypeBuffer.Release();
                resultVisibilityCellPositionX.Release();
                resultVisibilityCellPositionY.Release();
                resultVisibilityCellPositionZ.Release();

                passThroughDataVisibility.Release();
                passThroughDataOutOfScreeny.Release();
                passThroughDataOutOfRange.Release();

                resultVisibilityProportionOutput = null;
                resultVisibilityTypeOutput = null;
                resultVisibilityCellPositionXOutput = null;
                resultVisibilityCellPositionYOutput = null;
                resultVisibilityCellPositionZOutput = null;
            }
            _listLenght = 0;
        }

        /// <summary>
        /// Buffers only grow and old ones are released first. Each element is 4 bytes, one float or
        /// int. The intermediate buffers hold one entry per cell per sample, so 100 cells with 8
        /// samples gives 800 entries.
        /// </summary>
        void ConstructBuffersAndArrays(int lenght, int samplesLenght)
        {
            if (resultVisibilityProportionBuffer != null)
            {
                resultVisibilityProportionBuffer.Release();
                resultVisibilityTypeBuffer.Release();
                resultVisibilityCellPositionX.Release();
                resultVisibilityCellPositionY.Release();
                resultVisibilityCellPositionZ.Release();

                passThroughDataVisibility.Release();
                passThroughDataOutOfScreeny.Release();
                passThroughDataOutOfRange.Release();
            }
            _cellsCoords = new Vector4[lenght];

            resultVisibilityProportionBuffer = new ComputeBuffer(lenght, 4);
            resultVisibilityProportionOutput = new float[lenght];

            resultVisibilityTypeBuffer = new ComputeBuffer(lenght, 4);
            resultVisibilityTypeOutput = new int[lenght];

            resultVisibilityCellPositionX = new ComputeBuffer(lenght, 4);
            resultVisibilityCellPositionXOutput = new int[lenght];
            resultVisibilityCellPositionY = new ComputeBuffer(lenght, 4);
            resultVisibilityCellPositionYOutput = new int[lenght];
            resultVisibilityCellPositionZ = new ComputeBuffer(lenght, 4);
            resultVisibilityCellPositionZOutput = new int[lenght];


            passThroughDataVisibility = new ComputeBuffer(lenght * samplesLenght, 4);
            passThroughDataOutOfScreeny = new ComputeBuffer(lenght * samplesLenght, 4);
            passThroughDataOutOfRange = new ComputeBuffer(lenght * samplesLenght, 4);

            _listLenght = lenght;
        }

        /// <summary>
        /// Fills cellsToQuery in place. It reads _spriteDepth as written by the last
        /// PostRenderShadow, runs the compare kernel and then the compute kernel, and copies the
        /// results back.
        /// </summary>
        internal void CollectVisibilityFromDepthTexture(List<SVisibilityResult> cellsToQuery, Vector4[] visibilityQuerySampleCoordinates)
        {
            var cam = Cam;

            int listSize = cellsToQuery.Count;

            // A smaller query reuses the larger buffers. The sample count is fixed at the moment
            // the buffers are built.
            if (_listLenght < listSize)
            {
                ConstructBuffersAndArrays(listSize, visibilityQuerySampleCoordinates.Length);
            }

            // Entries past listSize keep positions from earlier, larger queries and are still
            // uploaded with the array.
            for (int i = 0; i < listSize; i++)
            {
                _cellsCoords[i] = cellsToQuery[i].WorldPosition;
            }

            _visibilityShader.SetTexture(_compareCellsKernel, OrthographicShadowFactory.SpriteDepthID, _spriteDepth);
            _visibilityShader.SetFloat(OrthographicShadowFactory.CamDistanceID, _cameraDistance);
            _visibilityShader.SetVector(CharacterVisibilityData.ScreenParamsID, Shader.GetGlobalVector(CharacterVisibilityData.ScreenParamsID));

            var halfHeight = cam.orthographicSize;
            _visibilityShader.SetVector(OrthographicShadowFactory.CamParameterID, new Vector4(halfHeight * cam.aspect, halfHeight, 0, 0));
            _visibilityShader.SetMatrix(OrthographicShadowFactory.CamToWorldID, CamToWorld(cam));
            _visibilityShader.SetVectorArray(CharacterVisibilityData.visibilityQuerySampleCoordinatesID, visibilityQuerySampleCoordinates);
            _visibilityShader.SetInt(CharacterVisibilityData.visibilityQuerySampleQuantityID, visibilityQuerySampleCoordinates.Length);

            _visibilityShader.SetVectorArray(CharacterVisibilityData.cellCoordsID, _cellsCoords);

            // Group counts round up, so a partial last group still covers the remaining cells.
            int totalGroupsForCompare = Mathf.CeilToInt((float)listSize / _compareThreadGroupSize);
            int totalGroupsForCompute = Mathf.CeilToInt((float)listSize / _computeThreadGroupSize);

            _visibilityShader.SetBuffer(_computeCellsKernel, CharacterVisibilityData.resultVisibilityProportionID, resultVisibilityProportionBuffer);
            _visibilityShader.SetBuffer(_computeCellsKernel, CharacterVisibilityData.resultVisibilityTypeID, resultVisibilityTypeBuffer);

            _visibilityShader.SetBuffer(_compareCellsKernel, CharacterVisibilityData.resultVisibilityCellPositionXID, resultVisibilityCellPositionX);
            _visibilityShader.SetBuffer(_compareCellsKernel, CharacterVisibilityData.resultVisibilityCellPositionYID, resultVisibilityCellPositionY);
            _visibilityShader.SetBuffer(_compareCellsKernel, CharacterVisibilityData.resultVisibilityCellPositionZID, resultVisibilityCellPositionZ);

            _visibilityShader.SetBuffer(_compareCellsKernel, CharacterVisibilityData.resultDataVisibilityID, passThroughDataVisibility);
            _visibilityShader.SetBuffer(_compareCellsKernel, CharacterVisibilityData.resultDataOutOfScreenID, passThroughDataOutOfScreeny);
            _visibilityShader.SetBuffer(_compareCellsKernel, CharacterVisibilityData.resultDataOutOfRangeID, passThroughDataOutOfRange);

            // The intermediate buffers are bound to both kernels, because the compute kernel reads
            // what the compare kernel wrote.
            _visibilityShader.SetBuffer(_computeCellsKernel, CharacterVisibilityData.resultDataVisibilityID, passThroughDataVisibility);
            _visibilityShader.SetBuffer(_computeCellsKernel, CharacterVisibilityData.resultDataOutOfScreenID, passThroughDataOutOfScreeny);
            _visibilityShader.SetBuffer(_computeCellsKernel, CharacterVisibilityData.resultDataOutOfRangeID, passThroughDataOutOfRange);

            // The compare kernel is dispatched before the compute kernel because of that
            // dependency.
            _visibilityShader.Dispatch(_compareCellsKernel, totalGroupsForCompare, 1, 1);
            _visibilityShader.Dispatch(_computeCellsKernel, totalGroupsForCompute, 1, 1);

            // GetData is a synchronous readback and waits for both dispatches to finish.
            resultVisibilityProportionBuffer.GetData(resultVisibilityProportionOutput);
            resultVisibilityTypeBuffer.GetData(resultVisibilityTypeOutput);
            resultVisibilityCellPositionX.GetData(resultVisibilityCellPositionXOutput);
            resultVisibilityCellPositionY.GetData(resultVisibilityCellPositionYOutput);
            resultVisibilityCellPositionZ.GetData(resultVisibilityCellPositionZOutput);

            // Only entries whose result is still the default or out_Of_Screen are overwritten. Any
            // other result already set by the caller is kept.
            for (int index = 0; index < listSize; index++)
            {
                var res = cellsToQuery[index];
                if (res.VisibilityResult != default(EVisibilityResult) && res.VisibilityResult != EVisibilityResult.out_Of_Screen)
                    continue;

                res.VisibilityValue = resultVisibilityProportionOutput[index];
                res.VisibilityResult = (EVisibilityResult)resultVisibilityTypeOutput[index];
                res.GridPosition = new Vector3Int(resultVisibilityCellPositionXOutput[index], resultVisibilityCellPositionYOutput[index], resultVisibilityCellPositionZOutput[index]);

                cellsToQuery[index] = res;
            }

        }
        #endregion Private mechanism
    }
}
