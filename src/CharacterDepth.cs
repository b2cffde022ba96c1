/*
 * Gives a character's sprite, shadow and shadow-multiplier renderers per-character copies of their
 * materials and keeps those copies fed with the character's cell-space position and shadow volume
 * data. Initialize supplies the default material, marks the component ready and runs the same
 * setup as OnEnable: EnsureInitialized creates boss depth children and the material copies and
 * assigns them, then the position and volumes are pushed. UpdatePosition converts a world position
 * to a cell position, stores it with the flip flag, writes it to the materials and re-registers
 * the character's receiver and caster volumes through the shadow factory. Until Initialize has
 * run, OnEnable and OnDisable do nothing; OnDestroy destroys every material copy made here.
 */
using System.Collections.Generic;
using Rentetor.Tools;
using Rentetor.Tools.Tilemaps;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rentetor.Rendering
{
    [SafeInitializeOnLoad]
    public class CharacterDepth : MonoBehaviour, IOrthographicVolumesCallback
    {
        private const int VolumesMaxCount = 16;
        /// <summary>
        /// Added to the interpolated cell position only: an interpolated cell of (3.5, 2.5, 0)
        /// becomes (3, 2, 0) before zPos replaces z.
        /// </summary>
        [SerializeField] private Vector2 _interpolationOffset = new Vector2(-0.5f, -0.5f);

        [Header("Shadows")]
        [SerializeField]
        private OrthographicShadowFactory _shadowFactory;
        [SerializeField]
        private OrthographicShadowReceiver _shadowReceiver;
        [SerializeField]
        private OrthographicShadowCaster _shadowCaster;

        [Header("Materials")]
        [SerializeField]
        private Material _defaultSpriteMaterial;
        [SerializeField]
        private Material _defaultShadowMaterial;
        [SerializeField]
        private Material _defaultShadowMultiplierMaterial;

        [Header("Renderers")]
        [SerializeField]
        private Renderer[] _rendererList;
        [SerializeField]
        private Renderer _shadowRenderer;
        [SerializeField]
        private Renderer _shadowMultiplierRenderer;

        [Header("Parameters")]
        [SerializeField]
        private bool _interpolatePosition;
        [SerializeField] private bool _isBoss;
        [SerializeField] private Material _bossDepthMaterial;
        [SerializeField] private bool _isVehicule;
        [SerializeField] private Vector4 _vehiculePosition;
        [SerializeField] private Vector4 _vehiculeSize;
        [SerializeField] private bool _useVolume;
        [SerializeField] private bool _receiveShadow;
        [SerializeField] private bool _castShadow;

        private static readonly int OutlineColorID = Shader.PropertyToID("_outlineColor");
        private static readonly int CharacterPositionID = Shader.PropertyToID("_characterPosition");
        private static readonly int VehiculeVolumeID = Shader.PropertyToID("_vehiculeVolume");
        private static readonly int VehiculePositionID = Shader.PropertyToID("_vehiculePosition");

        private static readonly string VEHICLEISMOVINGKEYWORD = "VEHICLE_ISMOVING";
        private static readonly int VehicleDirectionID = Shader.PropertyToID("_vehiculeDirection");
        private Vector3 ElevatedPosition { get; set; }
        private bool FlipX { get; set; }

        private static readonly string TARGETKEYWORD = "ENABLE_TARGET";
        private static readonly string SYNCKEYWORD = "ENABLE_SYNC";
        private static readonly string FORCEOUTLINEKEYWORD = "FORCE_OUTLINE";

        private Grid _grid;
        private Material _defaultMaterial;
        private Material _characterDepthShared;
        private Material _shadowDepthMaterial;
        private Material _shadowMultiplierMaterial;
        private string _animPrefix;
        private string _anim;
        private OrthographicShadowProcessor.SShadowReceiverData _shadowData;
        private Dictionary<Material, Material> _sharedMaterials;
        /// <summary>
        /// NaN until the first receiver registration; on the material it is overridden whenever
        /// _tilemapId is zero or more.
        /// </summary>
        private float _receiverId = float.NaN;
        /// <summary>
        /// Negative means no tilemap id is set, so the receiver's id is used instead.
        /// </summary>
        private float _tilemapId = -1;
        /// <summary>
        /// While true, AssignCurrentMaterials puts the plain default materials on the renderers
        /// instead of the per-character copies.
        /// </summary>
        private bool _alphad;
        /// <summary>
        /// Maps each source material to the copy made from it for this character, so asking again
        /// for the same source returns the same copy with its properties.
        /// </summary>
        private Dictionary<Material, Material> SharedMaterials
        {
            get { return _sharedMaterials ??= new Dictionary<Material, Material>(); }
        }
        private Grid CurrentGrid
        {
            get
            {
                // The search runs only while no grid is cached and returns the first Grid whose
                // name contains "Graph"; if none matches, null is returned and the search repeats
                // on the next access.
                if (_grid.IsNull())
                {
                    var gridArray = FindObjectsOfType<Grid>();
                    for (int i = 0; i < gridArray.Length; i++)
                    {
                        if (gridArray[i].name.Contains("Graph"))
                        {
                            return _grid = gridArray[i];
                        }
                    }
                }
                return _grid;
            }
        }

        private bool Initialized { get; set; }
        private BossDepth[] _bossDepthArray;

        private BossDepth[] BossDepthArray
        {
            get
            {
                // Allocated with one slot per renderer; the slots are filled by InitDepthRenderer.
                if (_bossDepthArray.IsNullOrEmpty())
                {
                    _bossDepthArray = new BossDepth[_rendererList.Length];
                    return _bossDepthArray;
                }
                return _bossDepthArray;
            }
        }

        private void OnEnable()
        {
            // If Unity enables the component before Initialize has run, nothing is set up;
            // Initialize later calls this method itself.
            if (Initialized is false)
            {
                return;
            }
            EnsureInitialized();
            UpdateMaterialsProperties();
        }

        private void OnDisable()
        {
            if (Initialized is false)
            {
                return;
            }
            // Puts the Initialize default material back on the sprite renderers and the configured
            // default shadow materials on the shadow renderers, and drops the shadow copies and
            // the cached grid so they are looked up again on the next enable. The character copy
            // is kept.
            AssignMaterialToRenderers(_defaultMaterial, _defaultShadowMaterial, _defaultShadowMultiplierMaterial);
            _shadowDepthMaterial = null;
            _shadowMultiplierMaterial = null;
            _grid = null;
            ClearShadowReceiver();
            ClearShadowCaster();
        }

        private void OnDestroy()
        {
            // Destroys every copy made by TryGetInstance; the source materials are left alone.
            foreach (Material sharedMaterialValue in SharedMaterials.Values)
            {
                sharedMaterialValue.SafeDestroy();
            }
            SharedMaterials.Clear();
        }

        public void Initialize(Material defaultMaterial)
        {
            Initialized = true;
            _defaultMaterial = defaultMaterial;
            // Sprite renderers get the default material now; OnEnable then swaps in the
            // per-character copy, or the plain sprite material while alphad.
            SetMaterial(_rendererList, defaultMaterial);
            OnEnable();
        }

        public void UpdateAnimation(string prefix, string anim)
        {
            _anim = anim;
            _animPrefix = prefix;
             // Only _animPrefix is passed on, as the first argument of the shadow factory's Fill;
             // volumes are rebuilt at the last stored cell position and flip.
             UpdateVolumes(ElevatedPosition, FlipX);
        }

        public void UpdatePosition(Vector3 position, float zPos, bool flipX)
        {
            EnsureInitialized();
            var grid = CurrentGrid;
            // Returns when the component has been destroyed or no grid named with "Graph" exists,
            // leaving the stored position unchanged.
            if (this.IsNull() || grid.IsNull())
            {
                return;
            }

            Vector3 pos = grid.WorldToCellInterpolated(position);
            pos += _interpolationOffset.ToVector3();
            // The truncated cell uses neither the interpolation nor the offset;
            // _interpolatePosition chooses between the two, and zPos replaces z in both cases.
            Vector3 posTrunked = grid.WorldToCell(position).ToVector3();
            if (_interpolatePosition)
            {
                ElevatedPosition = pos.SetZ(zPos);
            }
            else
            {
                ElevatedPosition = posTrunked.SetZ(zPos);
            }

            FlipX = flipX;

            // Materials get the new position before the volumes are rebuilt for the same cell.
            UpdatePosition(ElevatedPosition);

            UpdateVolumes(ElevatedPosition, FlipX);
        }

        public void SetOutlineColor(Color color)
        {
            EnsureInitialized();
            // Both the character and shadow copies get the color; the multiplier copy does not.
            _characterDepthShared.SafeSetColor(OutlineColorID, color);
            _shadowDepthMaterial.SafeSetColor(OutlineColorID, color);
        }

        /// <summary>
        /// Passing true swaps to the plain sprite and default shadow materials; passing false
        /// restores the per-character instances. The per-character instances keep their property
        /// values while swapped out, and later updates keep the swap.
        /// </summary>
        public void SetAlphad(bool alpha)
        {
            // A call on an inactive or disabled component is ignored, so _alphad keeps its
            // previous value.
            if (isActiveAndEnabled is false)
            {
                return;
            }
            _alphad = alpha;
            AssignCurrentMaterials();
        }

        public void SetTarget(bool target)
        {
        }

        public void ForceOutline(bool toggle)
        {
            EnsureInitialized();
            _characterDepthShared.SetKeyword(FORCEOUTLINEKEYWORD, toggle);
            _shadowDepthMaterial.SetKeyword(FORCEOUTLINEKEYWORD, toggle);
        }

        public void SetSyncPreview(bool toggle)
        {
            // Unlike most setters here, no EnsureInitialized runs first, so the keyword goes to
            // whatever character copy currently exists.
            _characterDepthShared.SetKeyword(SYNCKEYWORD, toggle);
        }

        public void SetCharacterMaterial(Material sharedMaterial)
        {
            // Reuses an earlier copy of the same source if one exists, so switching back restores
            // its properties; a null source leaves the character copy null and clears the sprite
            // renderers' material.
            TryGetInstance(sharedMaterial, out _characterDepthShared, out _);
            SetMaterial(_rendererList, _characterDepthShared);
            UpdateMaterialsProperties();
        }

        public void SetTilemapId(float id)
        {
            // A value of zero or more replaces the receiver id written to the character material
            // and to the boss depth children.
            _tilemapId = id;
            UpdateVolumes();
        }

        public void SetIsMoving(bool isMoving)
        {
            _characterDepthShared.SetKeyword(VEHICLEISMOVINGKEYWORD, isMoving);
        }

        public void SetDirection(int direction)
        {
            EnsureInitialized();
            if (_characterDepthShared.IsNotNull())
            {
                _characterDepthShared.SetFloat(VehicleDirectionID, direction);
            }
        }
        
        private void EnsureInitialized()
        {
            // Boss depth children are made once, when none exist yet.
            if (_isBoss && _bossDepthArray.IsNullOrEmpty())
            {
                InitDepthRenderer();
            }

            SetupMaterials();
            // Assigned on every call; SetMaterial skips renderers that already hold the same
            // material, so repeated calls cost little. While alphad, the plain materials stay.
            AssignCurrentMaterials();
        }

        private void InitDepthRenderer()
        {
            int index = 0;
            var bossDepthArray = BossDepthArray;
            foreach (var sharedRenderer in _rendererList)
            {
                // Each renderer gets a child object at its local origin holding a BossDepth,
                // stored at the renderer's index; a renderer that is not a SpriteRenderer is
                // passed on as null.
                var bossDepthRenderer = new GameObject {name = "Boss depth renderer"};
                bossDepthRenderer.transform.SetParent(sharedRenderer.transform);
                bossDepthRenderer.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                
                var bossDepth = bossDepthRenderer.AddComponent<BossDepth>();
                bossDepth.Initialise(sharedRenderer as SpriteRenderer, _bossDepthMaterial);
                bossDepthArray[index] = bossDepth;
                index++;
            }
        }

        private void SetupMaterials()
        {
            if (_rendererList.IsNullOrEmpty()) return;
            
            // The default material must be found first because the character copy is made from it.
            SetDefaultMaterial();

            if (_characterDepthShared.IsNull() && _defaultMaterial.IsNotNull())
            {
                TryGetInstance(_defaultMaterial, out _characterDepthShared, out _);
            }
            if (_shadowDepthMaterial.IsNull())
            {
                // The shadow copy comes from the shadow renderer's current material or, without a
                // shadow renderer, from the first sprite renderer's; an existing copy is never
                // replaced here.
                TryGetInstanceFromRenderer(_shadowRenderer.Safe() ?? _rendererList.SafeGet(0), out _shadowDepthMaterial);
            }
            if (_shadowMultiplierMaterial.IsNull())
            {
                TryGetInstanceFromRenderer(_shadowMultiplierRenderer.Safe() ?? _rendererList.SafeGet(0), out _shadowMultiplierMaterial);
            }
        }

        private void SetDefaultMaterial()
        {
            // A default set by Initialize wins; otherwise the first renderer that has a material
            // supplies it.
            if (_defaultMaterial.IsNotNull())
            {
                return;
            }
            foreach (Renderer item in _rendererList)
            {
                if (item.sharedMaterial.IsNotNull())
                {
                    _defaultMaterial = item.sharedMaterial;
                    break;
                }
            }
        }

        private void AssignCurrentMaterials()
        {
            if (_alphad)
            {
                AssignMaterialToRenderers(_defaultSpriteMaterial, _defaultShadowMaterial, _defaultShadowMultiplierMaterial);
            }
            else
            {
                AssignMaterialToRenderers(_characterDepthShared, _shadowDepthMaterial, _shadowMultiplierMaterial);
            }
        }

        private void AssignMaterialToRenderers(Material material, Material shadowMaterial, Material shadowMultiplierMaterial)
        {
            SetMaterial(_rendererList, material);
            SetMaterial(_shadowRenderer, shadowMaterial);
            SetMaterial(_shadowMultiplierRenderer, shadowMultiplierMaterial);
        }

        /// <summary>
        /// Gets or makes the copy keyed by the current character material and puts it on the sprite
        /// renderers only when it was just made.
        /// </summary>
        private bool TryGetCharacterDepthInstance(out Material instanced)
        {
            if (TryGetInstance(_characterDepthShared, out instanced, out var isNew) is false)
            {
                return false;
            }
            if (isNew)
            {
                SetMaterial(_rendererList, instanced);
            }
            return true;
        }

        private bool TryGetInstance(Material newShared, out Material instanced, out bool isNew)
        {
            isNew = false;
            if (newShared.IsNull())
            {
                instanced = null;
                return false;
            }
            var sharedMaterials = SharedMaterials;
            if (!sharedMaterials.TryGetValue(newShared, out Material mat))
            {
                // Each source gets exactly one copy per component; e.g. source "Body" on object
                // "Hero" gives a copy named "Body_Hero_Instance". The copies belong to this
                // component and are destroyed in OnDestroy.
                sharedMaterials[newShared] = instanced = new Material(newShared);
                instanced.name = newShared.name + "_" + gameObject.name + "_Instance";
                isNew = true;
            }
            else
            {
                instanced = mat;
            }
            return true;
        }

        private bool TryGetInstanceFromRenderer(Renderer renderer, out Material instanced)
        {
            if (renderer.IsNull())
            {
                instanced = null;
                return false;
            }
            // Works on the renderer's current material, so after OnDisable has swapped in the
            // defaults, the copy is made from those.
            return TryGetInstance(renderer.sharedMaterial, out instanced, out bool _);
        }

        private void SetMaterial(Renderer[] renderers, Material instance)
        {
            if (renderers.IsNullOrEmpty())
                return;

            foreach (Renderer item in renderers)
            {
                SetMaterial(item, instance);
            }
        }

        private void SetMaterial(Renderer renderer, Material instance)
        {
            if (renderer.IsNull())
                return;

            // A null instance is still assigned, which clears the renderer's material.
            if (renderer.sharedMaterial == instance)
                return;

            renderer.sharedMaterial = instance;
        }

        private void UpdateMaterialsProperties()
        {
            // Position first, then volumes, in the same order as UpdatePosition.
            UpdatePosition();
            UpdateVolumes();
        }

        public void UpdatePosition()
        {
            UpdatePosition(ElevatedPosition);
        }

        private void UpdatePosition(Vector3 elevatedPositon)
        {
            _characterDepthShared.SafeSetVector(CharacterPositionID, elevatedPositon);
            _shadowDepthMaterial.SafeSetVector(CharacterPositionID, elevatedPositon);
            _shadowMultiplierMaterial.SafeSetVector(CharacterPositionID, elevatedPositon);
            if (_isVehicule)
            {
                var pos = _vehiculePosition;
                var size = _vehiculeSize;
                // When flipped, x and z of the vehicle position and size swap: a position of (1,
                // 2, 3, 4) is sent as (3, 2, 1, 4). Only the character copy receives them.
                if (_rendererList.IsNullOrEmpty() is false && FlipX)
                {
                    pos = new Vector4(_vehiculePosition.z, _vehiculePosition.y, _vehiculePosition.x, _vehiculePosition.w);
                    size = new Vector4(_vehiculeSize.z, _vehiculeSize.y, _vehiculeSize.x, _vehiculeSize.w);
                }
                _characterDepthShared.SafeSetVector(VehiculePositionID, pos);
                _characterDepthShared.SafeSetVector(VehiculeVolumeID, size);
            }
            if (_isBoss)
            {
                var bossDepthArray = BossDepthArray;
                foreach (var bossDepth in bossDepthArray)
                {
                    // Boss depth children get the same position as the materials.
                    bossDepth?.SetPosition(elevatedPositon);
                }
            }
        }

        public void UpdateVolumes()
        {
            UpdateVolumes(ElevatedPosition, FlipX);
        }

        private void UpdateVolumes(Vector3 position, bool flipX)
        {
            // With volumes off, the character is unregistered from both receiver and caster.
            if (_useVolume is false)
            {
                ClearShadowReceiver();
                ClearShadowCaster();
                return;
            }

            var cell = new SCellPosition
            {
                cell = position,
                flipX = flipX
            };
            UpdateReceiverVolumes(cell);
            UpdateCasterVolumes(cell);
        }

        private void UpdateReceiverVolumes(SCellPosition cell)
        {
            // Shadows globally off, a missing receiver or factory, or _receiveShadow off each
            // unregister the character instead of registering it.
            if (OrthographicShadowFactory.EnableShadows is false || _shadowReceiver.IsNull() || _shadowFactory.IsNull() || _receiveShadow is false)
            {
                ClearShadowReceiver();
                return;
            }

            // The using block disposes the pooled handle on every exit, including the early return
            // below.
            using (PoolableList<SOrthographicShadowVolume>.Pool(out var volumes))
            {
                _shadowFactory.Fill(_animPrefix, cell, EShadowVolumeType.Receiver, volumes, out bool isStatic);
                _shadowReceiver.RegisterShadow(this, volumes, out int id, false, isStatic);
                // The receiver id is stored even when no character copy exists and the rest is
                // skipped.
                _receiverId = _shadowReceiver.GetFloatId(id);
                if (_characterDepthShared.IsNull())
                    return;

                // E.g. a tilemap id of 3 is written as 3; with the default -1 the receiver's float
                // id is used.
                var currentId = _tilemapId >= 0 ? _tilemapId : _receiverId;
                _characterDepthShared.SetFloat(OrthographicShadowFactory.IdID, currentId);
                // The texture from the previous build is kept, so the rebuild writes into it in place.
                _shadowFactory.BuildDataArray(volumes, ref _shadowData.texture);
                // Static volumes select the alpha channel mask, moving ones the red channel mask.
                if (isStatic)
                {
                    _characterDepthShared.SetFloat(OrthographicShadowFactory.ChannelMaskID, OrthographicShadowFactory.AlphaChannelOnlyMask);
                }
                else
                {
                    _characterDepthShared.SetFloat(OrthographicShadowFactory.ChannelMaskID, OrthographicShadowFactory.RedChannelOnlyMask);
                }
                _characterDepthShared.SetTexture(OrthographicShadowFactory.PositionID, _shadowData.texture);
                // The volume count is sent along with the texture.
                _characterDepthShared.SetInt(OrthographicShadowFactory.QuantityID, volumes.Count);
                if (_isBoss)
                {
                    var bossDepthArray = BossDepthArray;
                    foreach (var bossDepth in bossDepthArray)
                    {
                        // Boss depth children get the same id the character material received.
                        bossDepth?.SetId(currentId);
                    }
                }
            }
        }
        private void UpdateCasterVolumes(SCellPosition cell)
        {
            if (OrthographicShadowFactory.EnableShadows is false || _shadowCaster.IsNull() || _shadowFactory.IsNull() || _castShadow is false)
            {
                ClearShadowCaster();
                return;
            }

            using (PoolableList<SOrthographicShadowVolume>.Pool(out var volumes))
            {
                // Caster volumes are only registered; the static flag is not used here.
                _shadowFactory.Fill(_animPrefix, cell, EShadowVolumeType.Caster, volumes, out bool isStatic);
                _shadowCaster.RegisterShadow(this, volumes);
            }
        }

        private void ClearShadowReceiver()
        {
            if (_shadowReceiver)
            {
                // Unregistering is keyed by this component, the same key used when registering.
                _shadowReceiver.UnRegisterShadow(this);
            }
        }
        private void ClearShadowCaster()
        {
            if (_shadowCaster)
            {
                _shadowCaster.UnRegisterShadow(this);
            }
        }
    }
}
