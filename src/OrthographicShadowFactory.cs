/*
 * Hands out per-use copies of shadow caster, merger, receiver and depth-map materials, and turns
 * tile and character shadow tables into lists of shadow volumes scaled to gameplay space. Every
 * caster copy it creates is kept in a list, so later shadow-color changes and textured-shadow
 * registrations are pushed to all live copies, and destroyed entries are pruned along the way. The
 * shadow color follows the biome of the referenced mission sheet and is re-read whenever a
 * listener subscribes or unsubscribes through Listen. Volume lists are packed either into a
 * two-row float texture or into position and size vector lists for shaders. Debug toggles flip
 * global shader keywords and keep the caster, receiver and performance views mutually exclusive.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections.Generic;
using Rentetor.Tools;
using System;
using System.Linq;
using Sirenix.Utilities;
using Rentetor.MetalSlug.LevelBuilding;
using Rentetor.MetalSlug;
using UnityEngine.Tilemaps;
using Rentetor.Tools.Tilemaps;
using Unity.Collections;
using Rentetor.MetalSlug.Missions;

namespace Rentetor.Rendering
{
    [CreateAssetMenu(menuName = "MetalSlug/Rendering/OrthographicShadowFactory")]
	public class OrthographicShadowFactory : RentetorScriptableObject
    {
		#region Fields
		internal const float RedChannelOnlyMask = 8;
		internal const float AlphaChannelOnlyMask = 1;

		/// <summary>
		/// Property IDs are resolved once with Shader.PropertyToID, so material calls use integer
		/// IDs instead of hashing strings on every call.
		/// </summary>
		internal static readonly int ShadowColorID = Shader.PropertyToID("_shadowColor");
		internal static readonly int ShadowTextureID = Shader.PropertyToID("_ShadowTex");
		internal static readonly int CamParameterID = Shader.PropertyToID("_cameraParameters");
		internal static readonly int CamToWorldID = Shader.PropertyToID("_camToWorld");
		internal static readonly int CustomDepthID = Shader.PropertyToID("_customDepthTexture");
		internal static readonly int QuantityID = Shader.PropertyToID("_blocAmount");
		internal static readonly int PositionID = Shader.PropertyToID("_positions");
		internal static readonly int PositionsArrayID = Shader.PropertyToID("_positionsArray");
		internal static readonly int SizesArrayID = Shader.PropertyToID("_sizesArray");

		internal static readonly int IdID = Shader.PropertyToID("_iD");
		internal static readonly int ChannelMaskID = Shader.PropertyToID("_channelMask");

		internal static readonly int BoundsID = Shader.PropertyToID("_Bounds");
		internal static readonly int DepthMapID = Shader.PropertyToID("_DepthMap");
		internal static readonly int CamDistanceID = Shader.PropertyToID("_cameraDistance");

		internal static readonly int TexturedVolumePosID = Shader.PropertyToID("_texturedVolumePos");
		internal static readonly int TexturedVolumeSizeID = Shader.PropertyToID("_texturedVolumeSize");
		internal static readonly int TexturedShadowQuantityID = Shader.PropertyToID("_texturedShadowQuantity");

		internal static readonly int SecondaryShadowID = Shader.PropertyToID("_secondaryShadow");
		internal static readonly int SwitchShadowOffsetID = Shader.PropertyToID("_switchShadowOffset");

		internal static readonly int SpriteDepthTemporaryID = Shader.PropertyToID("_spriteDepthTemporary");
		internal static readonly int SpriteDepthID = Shader.PropertyToID("_spriteDepth");

		internal static readonly int PreBakedDepthMaskTexID = Shader.PropertyToID("_PreBakedDepthMaskTex");

		internal static readonly int LightDirID = Shader.PropertyToID("_lightDir");
		internal static readonly int LightAngleID = Shader.PropertyToID("_lightAngle");
		internal static readonly int LightDirection = Shader.PropertyToID("_lightDirection");

		internal static readonly int ZoomValueID = Shader.PropertyToID("_zoomValue");
		internal static readonly int BufferHalfResolutionID = Shader.PropertyToID("_bufferHalfResolution");

		/// <summary>
		/// One texture slot per textured shadow; InitIDArray packs these sixteen IDs into an array
		/// indexed by slot number.
		/// </summary>
		private static readonly int TexturedVolumeTexture0ID = Shader.PropertyToID("_texturedVolumeTexture_0");
		private static readonly int TexturedVolumeTexture1ID = Shader.PropertyToID("_texturedVolumeTexture_1");
		private static readonly int TexturedVolumeTexture2ID = Shader.PropertyToID("_texturedVolumeTexture_2");
		private static readonly int TexturedVolumeTexture3ID = Shader.PropertyToID("_texturedVolumeTexture_3");
		private static readonly int TexturedVolumeTexture4ID = Shader.PropertyToID("_texturedVolumeTexture_4");
		private static readonly int TexturedVolumeTexture5ID = Shader.PropertyToID("_texturedVolumeTexture_5");
		private static readonly int TexturedVolumeTexture6ID = Shader.PropertyToID("_texturedVolumeTexture_6");
		private static readonly int TexturedVolumeTexture7ID = Shader.PropertyToID("_texturedVolumeTexture_7");
		private static readonly int TexturedVolumeTexture8ID = Shader.PropertyToID("_texturedVolumeTexture_8");
		private static readonly int TexturedVolumeTexture9ID = Shader.PropertyToID("_texturedVolumeTexture_9");
		private static readonly int TexturedVolumeTexture10ID = Shader.PropertyToID("_texturedVolumeTexture_10");
		private static readonly int TexturedVolumeTexture11ID = Shader.PropertyToID("_texturedVolumeTexture_11");
		private static readonly int TexturedVolumeTexture12ID = Shader.PropertyToID("_texturedVolumeTexture_12");
		private static readonly int TexturedVolumeTexture13ID = Shader.PropertyToID("_texturedVolumeTexture_13");
		private static readonly int TexturedVolumeTexture14ID = Shader.PropertyToID("_texturedVolumeTexture_14");
		private static readonly int TexturedVolumeTexture15ID = Shader.PropertyToID("_texturedVolumeTexture_15");

		/// <summary>
		/// Length of every array sent to caster materials by UpdateTexturedShadows; shaders always
		/// receive this many entries, and slots past the registered count stay zero or null.
		/// </summary>
		internal static readonly int TexturedShadowCount = 16;

        [SerializeField]
		private OrthographicTileShadowTable _tileShadowTable;
		[SerializeField]
		private OrthographicCharacterShadowTable _characterShadowTable = null;
		[SerializeField]
		private OrthographicTilemapDepthMapProvider _tilemapDepthMapProvider;
        [SerializeField]
        private MissionSheetReference _missionSheetReference;

        /// <summary>
        /// Component-wise multiplier applied to every volume's position and size by both
        /// VolumePostProcess overloads.
        /// </summary>
        [SerializeField]
		private Vector3 _gameplayScale = Vector3.one;
		[SerializeField]
		private Vector3 _cameraDirection = Vector3.zero;
		[SerializeField]
		private bool _buildDepthCacheOnRoomLoad = true;
        [SerializeField]
        [FormerlySerializedAs("_distanceFieldMaterial")]
        private Material _shadowCasterMaterial = null;
        [SerializeField]
        private Material _shadowMergerMaterial = null;
        [SerializeField]
        [FormerlySerializedAs("_scaleDownMaterial")]
        private Material _shadowScaleDownMaterial = null;
        [SerializeField]
        [FormerlySerializedAs("_receiverMaterial")]
        private Material _shadowReceiverMaterial = null;
        [SerializeField]
        [FormerlySerializedAs("_receiverFloorMaterial")]
        private Material _shadowReceiverFloorMaterial = null;
        [SerializeField]
        [FormerlySerializedAs("_receiverSimpleShadeMaterial")]
        private Material _shadowReceiverSimpleMaterial = null;
        [SerializeField]
        private Material _shadowReceiverNormalWithSimpleMaterial = null;


        [SerializeField]
		private Material _depthMapGenerationMaterial;
		[SerializeField]
		private Material _depthMapGenerationFloorMaterial;
		[SerializeField]
		private Material _depthMapGenerationSimpleMaterial;
		[SerializeField]
		private Material _depthMapGenerationNormalWithSimpleMaterial;
		[SerializeField]
		private Material _depthMapDisplayNormalMaterial;
		[SerializeField]
		private Material _depthMapDisplayNormalWithSimpleMaterial;
		[SerializeField]
		private Material _depthMapDisplaySimpleMaterial;
		[SerializeField]
		private Material _depthMapDisplayFloorMaterial;

        [SerializeField]
        [FormerlySerializedAs("_defaultMaterial")]
		private Material _defaultMaterial;
        [SerializeField]
        [FormerlySerializedAs("_shadowMaterial")]
		private Material _tilemapShadowMaterial = null;
        [SerializeField]
        [FormerlySerializedAs("_spriteShadowSimpleMaterial")]
		private Material _spriteShadowMaterial = null;
		[SerializeField]
		private int _debugMaxInstructions = 1500;

		/// <summary>
		/// Zero vectors written to each new caster copy's position and size arrays; Unity keeps the
		/// length of the first array set on a material property, so this reserves room for 350
		/// entries.
		/// </summary>
		private Vector4[] _dummyArray = new Vector4[350];

		public static bool EnableShadows = true;

        /// <summary>
        /// Every caster copy from GetCasterMaterial is tracked here so color and textured-shadow
        /// updates reach it; destroyed materials compare equal to null and are removed lazily.
        /// </summary>
        private List<Material> _shadowCasterMaterialInstances;
		private bool _performanceDebugView = false;
		private bool _castersDebugView = false;
		private bool _receiverDebugView = false;
		private bool _displaySimpleShadePivot = false;
		private bool _SWITCHRegisterd = false;
		private bool _SWITCHIsDocked = true;
		/// <summary>
		/// Callbacks added and removed through Listen; only CallOnValueChange invokes them.
		/// </summary>
		private Action _onValueChange;

        [SerializeField]
		private Color DesertTownShadowColor = Color.black;
		[SerializeField]
		private Color DesertRuinsShadowColor = Color.black;
		[SerializeField]
		private Color CityShadowColor = Color.black;
		[SerializeField]
		private Color JungleShadowColor = Color.black;

        private Color _ShadowColor = Color.black;
		/// <summary>
		/// Assigning the current color does nothing; a different color is stored and then pushed to
		/// all tracked caster copies through SetShadowColor.
		/// </summary>
		private Color ShadowColor
		{
			get => _ShadowColor;
			set
			{
				if (value != ShadowColor)
				{
					_ShadowColor = value;
					SetShadowColor();
				}

			}
		}
		
		#endregion
		#region TexturedShadow attributes
		private List<TexturedShadowVolume> _texturedShadows;
		private string[] _texturedKeywordArray;
		private int[] _texturedIDdArray;

		/// <summary>
		/// These lists are created on first access, so callers never see a null list even though
		/// the backing fields have no initialiser.
		/// </summary>
		private List<Material> ShadowCasterMaterialInstances => _shadowCasterMaterialInstances ?? (_shadowCasterMaterialInstances = new List<Material>());
		private List<TexturedShadowVolume> TexturedShadows => _texturedShadows ?? (_texturedShadows = new List<TexturedShadowVolume>());
		private string[] TexturedKeywordArray => _texturedKeywordArray ?? (_texturedKeywordArray = InitKeyWordArray());
		/// <summary>
		/// Rebuilt when the cached array is null or has length zero; afterwards it always holds
		/// TexturedShadowCount IDs, so UpdateTexturedShadows can index slots 0 to 15.
		/// </summary>
		private int[] TexturedIDArray
		{
			get
			{
				if (_texturedIDdArray == null)
				{
					InitIDArray();
				}
				if (_texturedIDdArray.Length == 0)
				{
					InitIDArray();
                }
				return _texturedIDdArray;
			}
		}
		#endregion

		#region properties
		internal bool BuildDepthCacheOnRoomLoad => _buildDepthCacheOnRoomLoad;

		public OrthographicTilemapDepthMapProvider TilemapDepthMapProvider => _tilemapDepthMapProvider;
        #endregion

        #region MetalSlug.ShadowFactory implementation

        /// <summary>
        /// Returns a new copy of the caster material, or null when none is assigned. The copy is
        /// added to the tracked list before any property is set, so the UpdateTexturedShadows call
        /// below already includes it; the placeholder arrays are set first to fix their length,
        /// then the current shadow color.
        /// </summary>
        public Material GetCasterMaterial()
		{
			if (_shadowCasterMaterial)
			{
				Material casterInstance = InstantiateMaterial(_shadowCasterMaterial);
				ShadowCasterMaterialInstances.Add(casterInstance);
				casterInstance.SetVectorArray(PositionsArrayID, _dummyArray);
				casterInstance.SetVectorArray(SizesArrayID, _dummyArray);
				casterInstance.SetColor(ShadowColorID, _ShadowColor);
				// The textured shadows already registered are applied the same way.
				UpdateTexturedShadows();
				return casterInstance;
			}
			return null;
		}
		/// <summary>
		/// Each getter returns a fresh copy through InstantiateMaterial, so the caller owns it and
		/// may change its properties without touching the asset; a missing source material yields
		/// null.
		/// </summary>
		public Material GetShadowMergerMaterial()
		{
			return InstantiateMaterial(_shadowMergerMaterial);
		}
		public Material GetShadowScaleDownMaterial()
		{
			return InstantiateMaterial(_shadowScaleDownMaterial);
		}
		public Material GetShadowReceiverMaterial()
		{
			return InstantiateMaterial(_shadowReceiverMaterial);
		}
		public Material GetShadowReceiverFloorMaterial()
		{
			return InstantiateMaterial(_shadowReceiverFloorMaterial);
		}
		public Material GetShadowReceiverSimpleMaterial()
		{
			return InstantiateMaterial(_shadowReceiverSimpleMaterial);
		}
		public Material GetShadowReceiverNormalWithSimpleMaterial()
		{
			return InstantiateMaterial(_shadowReceiverNormalWithSimpleMaterial);
		}
		public Vector3 ShadowCameraDirection => _cameraDirection;
		public bool IsSwitchDocked => _SWITCHIsDocked;
		public Vector3 GameplayScale => _gameplayScale;
		public bool IsCalledInPlayMode => true;
        /// <summary>
        /// These shared materials are returned as they are, not copied, so any property change
        /// affects every user of them.
        /// </summary>
        public Material SpriteShadowMaterial => _spriteShadowMaterial;
        public Material TilemapShadowMaterial => _tilemapShadowMaterial;
        public Material DefaultMaterial => _defaultMaterial;
        public Material GetDepthMapGenerationMaterial()
		{
			return InstantiateMaterial(_depthMapGenerationMaterial);
		}
		public Material GetDepthMapGenerationFloorMaterial()
		{
			return InstantiateMaterial(_depthMapGenerationFloorMaterial);
		}
		public Material GetDepthMapGenerationSimpleMaterial()
		{
			return InstantiateMaterial(_depthMapGenerationSimpleMaterial);
		}
		public Material GetDepthMapGenerationNormalWithSimpleMaterial()
		{
			return InstantiateMaterial(_depthMapGenerationNormalWithSimpleMaterial);
		}
		/// <summary>
		/// Display materials are returned directly, unlike the generation materials above, which
		/// are copied.
		/// </summary>
		public Material GetDepthMapDisplayNormalMaterial()
		{
			return _depthMapDisplayNormalMaterial;
		}
		public Material GetDepthMapDisplayNormalWithSimpleMaterial()
		{
			return _depthMapDisplayNormalWithSimpleMaterial;
		}
		public Material GetDepthMapDisplaySimpleMaterial()
		{
			return _depthMapDisplaySimpleMaterial;
		}
		public Material GetDepthMapDisplayFloorMaterial()
		{
			return _depthMapDisplayFloorMaterial;
		}
		#endregion

		#region internal Funcitons
		/// <summary>
		/// Ensures texture is a point-filtered, clamped RGBAFloat texture of exactly width by
		/// height. A null texture is created; one that already matches in size and format is kept
		/// untouched; otherwise it is resized in place with Reinitialize, and only when that fails
		/// is it destroyed and replaced, which is why the parameter is passed by ref.
		/// </summary>
		internal void GetCachedTexture(int width, int height, ref Texture2D texture)
		{
			if (texture == null)
			{
				OrthographicShadowFactory.Log($"GetCachedTexture width: {width} height: {height}", this);
				// The final true asks for linear color space, so the float data written later is
				// not treated as sRGB.
				texture = new Texture2D(width, height, TextureFormat.RGBAFloat, false, true)
				{
					name = "cachedTexture",
					filterMode = FilterMode.Point,
					wrapMode = TextureWrapMode.Clamp,
				};
			}
			else
			{
				if (texture.width == width && texture.height == height && texture.format == TextureFormat.RGBAFloat)
				{
					// no need to reinitialize
					return;
				}
				if (!texture.Reinitialize(width, height, TextureFormat.RGBAFloat, false))
				{
					texture.SafeDestroy();
					OrthographicShadowFactory.Log($"GetCachedTexture width: {width} height: {height}", this);
					texture = new Texture2D(width, height, TextureFormat.RGBAFloat, false, true)
					{
						name = "cachedTexture",
						filterMode = FilterMode.Point,
						wrapMode = TextureWrapMode.Clamp,
					};
				}
			}
		}
		/// <summary>
		/// Packs volumes into a shadowCount by 2 float texture: column i of row 0 holds the
		/// volume's position, column i of row 1 holds half its size, both mapped as value / 64 +
		/// 0.5, and position alpha is 1 for simple-shade volumes. Example: position (32, 0, -16)
		/// becomes (1, 0.5, 0.25), and a size of 16 on one axis becomes 16 * 0.5 / 64 + 0.5 =
		/// 0.625.
		/// </summary>
		internal void BuildDataArray(List<SOrthographicShadowVolume> volumes, ref Texture2D dataTexture)
		{
			int shadowCount = volumes.SafeCount();
			GetCachedTexture(shadowCount, 2, ref dataTexture);
			if (shadowCount <= 0)
			{
				return;
			}

			Vector4 positionOffset = new Vector4(0.5f, 0.5f, 0.5f, 0);
			// Raw data is laid out row by row, so index i + shadowCount addresses column i of the
			// second row.
			NativeArray<Color> rawTextureData = dataTexture.GetRawTextureData<Color>();
			Color color = Color.black;
			for (int i = 0; i < shadowCount; i++)
			{
				var volume = volumes[i];
				color = volume.Position * (1 / 64f) + positionOffset;
				color.a = volume.SimpleShade ? 1 : 0;
				rawTextureData[i] = color;
				rawTextureData[i + shadowCount] = volume.Size * 0.5f * (1 / 64f) + positionOffset;
			}
			// Apply uploads the written pixels so shaders sampling the texture see the new values.
			dataTexture.SetPixelData(rawTextureData, 0);
			dataTexture.Apply();
		}
		/// <summary>
		/// Vector-list variant: both lists are cleared first, so they mirror volumes exactly. Each
		/// size is halved with y and z swapped, and the position, also with y and z swapped, is
		/// shifted by that half size. Example: position (2, 3, 1) and size (4, 2, 6) give size
		/// entry (2, 3, 1, 0) and position entry (4, 4, 4, flag), since the half size has w 0 and
		/// leaves the simple-shade flag intact.
		/// </summary>
		internal void BuildDataArray(List<SOrthographicShadowVolume> volumes, List<Vector4> positions, List<Vector4> sizes)
		{
			int shadowCount = volumes.SafeCount();

			positions.Clear();
			sizes.Clear();

			for (int i = 0; i < shadowCount; i++)
			{
				var volume = volumes[i];

				var size = new Vector4(volume.Size.x, volume.Size.z, volume.Size.y) * 0.5f;
				sizes.Add(size);

				var position = new Vector4(volume.Position.x, volume.Position.z, volume.Position.y, volume.SimpleShade ? 1 : 0);
				position += size;
				positions.Add(position);
			}
		}
		/// <summary>
		/// Returns 0 without touching volumes when there is no character table. Otherwise the table
		/// fills a pooled scratch list, each entry is scaled by _gameplayScale, and the results are
		/// appended to the caller's list, which is not cleared; the return value is the number
		/// appended.
		/// </summary>
		internal int Fill(string prefix, SCellPosition offset, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes, out bool simplifiedShadow)
		{
			simplifiedShadow = false;
			if (_characterShadowTable.IsNull())
			{
				return 0;
			}

			// The pooled list is disposed when the using block ends, including on the early return
			// inside it.
			using (PoolableList<SOrthographicShadowVolume>.Pool(out var localVolumes))
			{
				_characterShadowTable.FillVolumes(prefix, offset, type, localVolumes, out simplifiedShadow);
				if (localVolumes.IsNullOrEmpty())
				{
					return 0;
				}
				for (int i = 0; i < localVolumes.Count; i++)
				{
					localVolumes[i] = VolumePostProcess(offset, localVolumes[i]);
				}
				volumes.AddRange(localVolumes);
				return localVolumes.Count;
			}
		}
		/// <summary>
		/// Same as the overload below, with the simplified-shadow flag discarded.
		/// </summary>
		internal void Fill(RoomTilemap tilemap, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes)
		{
			Fill(tilemap, type, volumes, out var simplifiedShadow);
		}
		/// <summary>
		/// Walks every tile position of the tilemap and appends that tile's volumes;
		/// simplifiedShadow ends true if any single tile reported it. With no tile table nothing is
		/// appended and the flag stays false.
		/// </summary>
		internal void Fill(RoomTilemap tilemap, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes, out bool simplifiedShadow)
		{
			simplifiedShadow = false;
			if (_tileShadowTable.IsNull())
			{
				return;
			}
			foreach (var tile in tilemap.Tilemap.EnumerateTilePositions())
			{
				Fill(tilemap, tile, type, volumes, out var simple);
				simplifiedShadow = simplifiedShadow || simple;
			}
		}
		/// <summary>
		/// Per-tile step: the table's volumes are moved into the tilemap's cell space and elevation
		/// by VolumePostProcess, then appended; returns how many were added.
		/// </summary>
		internal int Fill(RoomTilemap tilemap, TilemapExtensions.TilePosition<TileBase> tile, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes, out bool simplifiedShadow)
		{
			using (PoolableList<SOrthographicShadowVolume>.Pool(out var localVolumes))
			{
				_tileShadowTable.FillVolumes(tile, type, localVolumes, out simplifiedShadow);
				if (localVolumes.IsNullOrEmpty())
				{
					return 0;
				}
				for (int i = 0; i < localVolumes.Count; i++)
				{
					localVolumes[i] = VolumePostProcess(tilemap, localVolumes[i]);
				}
				volumes.AddRange(localVolumes);
				return localVolumes.Count;
			}
		}
		/// <summary>
		/// Adds or removes the callback, then re-reads the biome shadow color, so subscribing also
		/// refreshes every caster copy when the biome has changed.
		/// </summary>
		internal void Listen(Action callback, bool toggle)
		{
			if (toggle)
			{
				_onValueChange += callback;
			}
			else
			{
				_onValueChange -= callback;
			}
			CheckShadowColor();
		}
		/// <summary>
		/// A volume already registered is not added twice, so calling this again just pushes its
		/// new values. New volumes are refused once 15 are registered; in every other case all
		/// caster copies are rewritten.
		/// </summary>
		internal void SetTexturedShadow(TexturedShadowVolume updatedVolume)
		{
			if (!TexturedShadows.Contains(updatedVolume))
			{
				if (TexturedShadows.Count >= 15)
				{
					Debug.LogWarning("Maximum amount of textured shadow reached, additional shadow wont be rendered", this);
					return;
				}
				TexturedShadows.Add(updatedVolume);
			}
			UpdateTexturedShadows();
		}
		/// <summary>
		/// Removing an unregistered volume leaves the list as it was but still rewrites the copies;
		/// since slots follow list order, volumes after the removed one move down one slot.
		/// </summary>
		internal void RemoveTexturedShadow(TexturedShadowVolume updatedVolume)
		{
			TexturedShadows.Remove(updatedVolume);
			UpdateTexturedShadows();
		}
		#endregion

		#region Public Functions
		/// <summary>
		/// The only place the callbacks registered through Listen are invoked.
		/// </summary>
		public void CallOnValueChange()
		{
			_onValueChange?.Invoke();
		}
		/// <summary>
		/// Flips a static flag on OrthographicShadowProcessor, so the change is global rather than
		/// tied to this asset; returns the new state.
		/// </summary>
		public bool ToogleShadowOptimisationMode()
		{
			bool enabled = !OrthographicShadowProcessor.UseOptimizedShadows;
			OrthographicShadowProcessor.UseOptimizedShadows = enabled;
			return enabled;
		}
		public bool ToogleSwitchDockMode()
		{
			_SWITCHIsDocked = !_SWITCHIsDocked;
			return _SWITCHIsDocked;
		}
		#endregion

		#region Debug functions
		public static void Log(string msg)
		{
			Debug.Log("SHADOW: " + msg);
		}
		/// <summary>
		/// When context.IsNull() is true this falls back to the plain overload; otherwise the
		/// context name is appended and the object is passed so the console entry links to it.
		/// </summary>
		public static void Log(string msg, UnityEngine.Object context)
		{
			if (context.IsNull())
			{
				Log(msg);
				return;
			}
			Debug.Log("SHADOW: " + msg + " | " + context.name, context);
		}
        #endregion

        #region private Functions
        /// <summary>
        /// BlackMarket and any biome not listed fall back to the desert town color. Assigning
        /// through ShadowColor means caster copies are only touched when the color really changes.
        /// </summary>
        private void CheckShadowColor()
		{
			switch (_missionSheetReference.Biome)
			{

				case EBiome.DesertTown:
					ShadowColor = DesertTownShadowColor;
					break;
				case EBiome.DesertRuins:
					ShadowColor = DesertRuinsShadowColor;
					break;
				case EBiome.Jungle:
					ShadowColor = JungleShadowColor;
					break;
				case EBiome.City:
					ShadowColor = CityShadowColor;
					break;
				case EBiome.BlackMarket:
				default:
					ShadowColor = DesertTownShadowColor;
					break;
			}
		}
		/// <summary>
		/// Iterates backwards so removing a destroyed material does not shift the next entry past
		/// the loop index.
		/// </summary>
		private void SetShadowColor()
		{
			Color setColor = _ShadowColor;
			List<Material> instances = ShadowCasterMaterialInstances;
			for (int i = instances.Count - 1; i >= 0; i--)
			{
				var item = instances[i];
				if(item == null)
				{
					instances.RemoveAt(i);
					continue;
				}
				item.SetColor(ShadowColorID, setColor);
			}
		}
		/// <summary>
		/// Builds fixed sixteen-entry arrays from the registered volumes in list order, slot i
		/// holding position with orientation in w, texture and size, and writes them to every live
		/// caster copy. Unused slots stay zero or null, so each call also clears a slot freed by a
		/// removal. Destroyed materials are dropped only from the pooled copy of the list; the
		/// tracked list itself is pruned in SetShadowColor.
		/// </summary>
		private void UpdateTexturedShadows()
		{
			int shadowQuantity = TexturedShadows.Count;
			using (var materialPool = PoolableList<Material>.Pool())
			{
				materialPool.List.AddRange(ShadowCasterMaterialInstances);
				var textures = new Texture2D[TexturedShadowCount];
				var posAndOrietntation = new Vector4[TexturedShadowCount];
				var size = new float[TexturedShadowCount];
				var idArray = TexturedIDArray;
				var tempVector = new Vector4(0, 0, 0, 0);
				#region setVolume values
				// SetTexturedShadow keeps the count below 16, so i stays inside the sixteen-entry
				// arrays.
				for (int i = 0; i < shadowQuantity; i++)
				{
					tempVector = TexturedShadows[i].Position;
					tempVector.w = TexturedShadows[i].Orientation;
					posAndOrietntation[i] = tempVector;
					textures[i] = TexturedShadows[i].Texture;
					size[i] = TexturedShadows[i].Size;
				}
				#endregion
				for (int i = materialPool.List.Count - 1; i >= 0; i--)
				{
					var material = materialPool.List[i];
					if (material == null)
					{
						materialPool.List.RemoveAt(i);
						continue;
					}
					material.SetVectorArray(TexturedVolumePosID, posAndOrietntation);
					material.SetFloatArray(TexturedVolumeSizeID, size);
					for (int j = 0; j < TexturedShadowCount; j++)
					{
						material.SetTexture(idArray[j], textures[j]);
					}

					// DISABLE is enabled exactly when no textured shadow is registered, and
					// disabled as soon as one is.
					if (shadowQuantity == 0)
					{
						material.EnableKeyword("DISABLE");
					}
					else
					{
						material.DisableKeyword("DISABLE");
					}
					material.SetInt(TexturedShadowQuantityID, shadowQuantity);
				}
			}
		}
		/// <summary>
		/// Moves a tile volume into cell space: z gains the tilemap elevation, position and size
		/// are scaled, then the tilemap's position with z dropped, lowered by a quarter unit per
		/// elevation level, is converted to cells and added. Example: elevation 2 and tilemap at
		/// (10, 4, 3) give offset (10, 4, 0), offsetVector (0, 0.5, 0) and adaptedOffset (10, 3.5,
		/// 0), while the volume's z rises by 2.
		/// </summary>
		private SOrthographicShadowVolume VolumePostProcess(RoomTilemap tilemap, SOrthographicShadowVolume volume)
        {
			var grid = tilemap.Tilemap.layoutGrid;
			var offset = tilemap.transform.position.SetZ(0);
			var elevation = tilemap.Elevation;
            var offsetVector = 0.25f * elevation * Vector3.up;
            //Lower tiles should cast their shadow in the direction of the camera, 1 tile in elevation
            //is as far as 4 pixels from the ground (1/4 as far as a whole tile)
            var adaptedOffset = offset - offsetVector;
            var newPos = volume.Position;
			newPos.z += elevation;
			// Elevation is added before scaling, so it is scaled along with the rest of the
			// position.
			newPos.Scale(_gameplayScale);
            // Without a layout grid the cell offset is skipped and the volume keeps only elevation
            // and scale.
            if (!grid.SafeIsUnityNull())
            {
                var tilemapPosition = grid.LocalToCellInterpolated(adaptedOffset);
                // The cell offset is added after scaling, so it is not multiplied by
                // _gameplayScale; the Vector3 to Vector4 cast adds 0 to w.
                newPos += (Vector4)tilemapPosition;
            }
            var newSize = volume.Size;
			newSize.Scale(_gameplayScale);
            volume.Position = newPos;
			volume.Size = newSize;
            return volume;
        }
		/// <summary>
		/// Character volumes are only scaled; no cell or elevation shift is applied to them.
		/// </summary>
		private SOrthographicShadowVolume VolumePostProcess(SCellPosition offset, SOrthographicShadowVolume volume)
        {
			var newPos = volume.Position;
			newPos.Scale(_gameplayScale);
			var newSize = volume.Size;
			newSize.Scale(_gameplayScale);
            volume.Position = newPos;
            volume.Size = newSize;
            return volume;
        }
		#endregion

		#region public Debug functions
		/// <summary>
		/// Switching one of the performance, caster and receiver views on first clears the other
		/// two, so at most one is active; switching it off leaves all three off. Turning the
		/// performance view on also pushes _debugMaxInstructions as a global shader int.
		/// </summary>
		public void TogglePerformanceView()
		{
			if (!_performanceDebugView)
			{
				Shader.SetGlobalInt("_debugMaxInstructions", _debugMaxInstructions);
				_castersDebugView = false;
				_receiverDebugView = false;
			}
			_performanceDebugView = !_performanceDebugView;
			ToggleKeywords();
		}
		public void ToggleCasterView()
		{
			if (!_castersDebugView)
			{
				_performanceDebugView = false;
				_receiverDebugView = false;
			}
			_castersDebugView = !_castersDebugView;
			ToggleKeywords();
		}
		public void ToggleReceiverView()
		{
			if (!_receiverDebugView)
			{
				_castersDebugView = false;
				_performanceDebugView = false;
			}
			_receiverDebugView = !_receiverDebugView;
			ToggleKeywords();
		}
		/// <summary>
		/// Independent of the other three views; it toggles its own global keyword directly.
		/// </summary>
		public void ToggleSimpleShadeView()
		{			
			if (!_displaySimpleShadePivot)
			{
				Shader.EnableKeyword("DEBUGDISPLAYSIMPLEPIVOT");
			}
			else
			{
				Shader.DisableKeyword("DEBUGDISPLAYSIMPLEPIVOT");
			}
			_displaySimpleShadePivot = !_displaySimpleShadePivot;
		}
		/// <summary>
		/// Sets all three keywords on every call, so a view switched off by another toggle also
		/// loses its keyword.
		/// </summary>
		private void ToggleKeywords()
		{
			if (_receiverDebugView)
			{
				Shader.EnableKeyword("DEBUGSHOWRECEIVERS");
			}
			else
			{
				Shader.DisableKeyword("DEBUGSHOWRECEIVERS");
			}
			if (_performanceDebugView)
			{
				Shader.EnableKeyword("DEBUGPERFORMANCE");
			}
			else
			{
				Shader.DisableKeyword("DEBUGPERFORMANCE");
			}
			if (_castersDebugView)
			{
				Shader.EnableKeyword("DEBUGSHOWCASTERS");
			}
			else
			{
				Shader.DisableKeyword("DEBUGSHOWCASTERS");
			}
		}
        #endregion

        #region Utility
        /// <summary>
        /// Copies the source's shader and properties into a new material and tags its name with a
        /// suffix so copies are recognisable in the inspector; nothing in this class destroys these
        /// copies.
        /// </summary>
        private Material InstantiateMaterial(Material material)
        {
            if(material == null)
            {
                return null;
            }
            Material newMat = new Material(material);
            newMat.name = material.name + " (Factory Instance)";
			return newMat;
        }
        /// <summary>
        /// Builds the keywords CASTER0 to CASTER15 and caches them in the backing field as well as
        /// returning them.
        /// </summary>
        private string[] InitKeyWordArray()
        {
            _texturedKeywordArray = new string[TexturedShadowCount];
            var prefix = "CASTER";
            for (int i = 0; i < TexturedShadowCount; i++)
            {
                _texturedKeywordArray[i] = prefix + i.ToString();
            }
            return _texturedKeywordArray;
        }
		/// <summary>
		/// Order matters: UpdateTexturedShadows binds textures[j] to entry j, so entry j must be
		/// the ID of _texturedVolumeTexture_j.
		/// </summary>
		private void InitIDArray()
		{
            _texturedIDdArray = new int[TexturedShadowCount];
			_texturedIDdArray[0] = TexturedVolumeTexture0ID;
			_texturedIDdArray[1] = TexturedVolumeTexture1ID;
            _texturedIDdArray[2] = TexturedVolumeTexture2ID;
            _texturedIDdArray[3] = TexturedVolumeTexture3ID;
            _texturedIDdArray[4] = TexturedVolumeTexture4ID;
            _texturedIDdArray[5] = TexturedVolumeTexture5ID;
            _texturedIDdArray[6] = TexturedVolumeTexture6ID;
            _texturedIDdArray[7] = TexturedVolumeTexture7ID;
            _texturedIDdArray[8] = TexturedVolumeTexture8ID;
            _texturedIDdArray[9] = TexturedVolumeTexture9ID;
            _texturedIDdArray[10] = TexturedVolumeTexture10ID;
            _texturedIDdArray[11] = TexturedVolumeTexture11ID;
            _texturedIDdArray[12] = TexturedVolumeTexture12ID;
            _texturedIDdArray[13] = TexturedVolumeTexture13ID;
            _texturedIDdArray[14] = TexturedVolumeTexture14ID;
            _texturedIDdArray[15] = TexturedVolumeTexture15ID;
        }
        
        #endregion
    }
}
