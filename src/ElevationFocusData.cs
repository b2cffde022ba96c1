/*
 * Holds the elevation-focus settings as a shared asset and passes focus requests on to listeners.
 * Callers set the focus with SetComplexDisplayElevation or clear it with DisableDisplayElevation.
 * Both store their inputs in fields and then raise ComplexElevationUpdated or
 * SimplifiedElevationUpdated, chosen by the complex-mode flag. The shader property IDs declared
 * here are read by the processor when it fills material properties. FillVolumes only forwards to
 * the shadow factory with the configured volume type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Values;
using Rentetor.MetalSlug.LevelBuilding;

namespace Rentetor.Rendering
{
	[CreateAssetMenu(menuName = "MetalSlug/Rendering/ElevationFocusData")]
	public class ElevationFocusData : ScriptableObject
	{
		internal delegate void SimplifiedElevationDataUpdated(bool _elevationEnabled, int _elevationToDisplay, float _elevationTransitionTime, bool _useMinMax);
		internal delegate void ComplexElevationDataUpdated(bool _elevationEnabled, List<SOrthographicShadowVolume> volumesToDisplay, List<Vector4> cellsToDisplay, float _elevationTransitionTime, bool _useMinMax);

		/// <summary>
		/// Not serialized, so each load starts at 0.25 seconds; every set or disable call
		/// overwrites it with its own fade time.
		/// </summary>
		[NonSerialized] private float _elevationTransitionTime = 0.25f;
		[SerializeField] private OrthographicShadowFactory _shadowFactory = default;
		[SerializeField] private EShadowVolumeType _volumeType = default;
		[SerializeField] private bool _enable = default;
		[SerializeField] private bool _complexElevationMode = default;
		[SerializeField] private Material _simplifiedElevationDisplayMaterial = default;
		[SerializeField] private Material _simplifiedElevationDisplayMaterial_Switch = default;
		[SerializeField] private bool _doNotUseInstance = false;
		[SerializeField] private bool _useMinMax = default;
		[SerializeField] private FloatValue _zoomFactor = default;

		/// <summary>
		/// Records every material copy handed out by SimplifiedElevationMaterial; created on first
		/// use.
		/// </summary>
		[NonSerialized] private List<Material> _simplifiedElevationDisplayMaterialInstance;
		[NonSerialized] private bool _elevationEnabled;
		[NonSerialized] private int _simplifiedElevationToDisplay;
		[NonSerialized] private List<Vector4> _complexCellsToDisplay;
		[NonSerialized] private List<SOrthographicShadowVolume> _complexVolumesToDisplay;

		internal static readonly int _elevationID = Shader.PropertyToID("_elevationToDisplay");
		internal static readonly int _opacityID = Shader.PropertyToID("_effectOpacity");
		internal static readonly int _maskTexID = Shader.PropertyToID("_maskTex");
		internal static readonly int _maskTexBID = Shader.PropertyToID("_maskTexB");
		internal static readonly int _masksBlendID = Shader.PropertyToID("_masksBlend");
		internal static readonly int _cellsCoordinatesQtyID = Shader.PropertyToID("_cellsCoordinatesQty");
		internal static readonly int _cellsCoordinatesID = Shader.PropertyToID("_cellsCoordinates");
		internal static readonly int _volumesCoordinatesQtyID = Shader.PropertyToID("_volumesCoordinatesQty");
		internal static readonly int _volumesCoordinatesID = Shader.PropertyToID("_volumesCoordinates");
		internal static readonly int _volumesSizesID = Shader.PropertyToID("_volumesSizes");
		internal static readonly int _zoomValueID = Shader.PropertyToID("_zoomValue");

		/// <summary>
		/// Falls back to a zoom of 1 when no zoom value asset is assigned.
		/// </summary>
		internal float GetZoomValue => _zoomFactor != null ? _zoomFactor.SafeGetValue() : 1f;

		public bool Enable
		{
			get => _enable;
			set => _enable = value;
		}

		/// <summary>
		/// Turns on complex mode and raises ComplexElevationUpdated with the given lists, which are
		/// stored only until a listener has received them.
		/// </summary>
		public void SetComplexDisplayElevation(List<SOrthographicShadowVolume> volumesToDisplay, List<Vector4> cellsToDisplay, float fadeTime = 0.25f)
		{
			_complexCellsToDisplay = cellsToDisplay;
			_complexVolumesToDisplay = volumesToDisplay;
			_elevationTransitionTime = fadeTime;
			_elevationEnabled = true;
			// Because this flag stays set, later DisableDisplayElevation calls also go through the
			// complex event.
			_complexElevationMode = true;
			ChangeDataAndNotify();
		}

		public void FillVolumes(RoomTilemap tilemap, Tools.Tilemaps.TilemapExtensions.TilePosition<UnityEngine.Tilemaps.TileBase> tile, List<SOrthographicShadowVolume> volumes)
		{
			_shadowFactory.Fill(tilemap, tile, _volumeType, volumes, out _);
		}

		/// <summary>
		/// Hands the boss's animation prefix and the cell to the factory with the configured volume
		/// type; the factory's out result is discarded.
		/// </summary>
		public void FillVolumes(BossSheet boss, BossModuleSheet module, SCellPosition cell, List<SOrthographicShadowVolume> volumes)
		{
			_shadowFactory.Fill(boss.AnimationPrefix, cell, _volumeType, volumes, out _);
		}

		/// <summary>
		/// Leaves the stored lists as they are; in complex mode they were set to null after the
		/// previous delivery, so listeners then receive null lists along with enabled false.
		/// </summary>
		public void DisableDisplayElevation(float fadeTime = 0.25f)
		{
			_elevationTransitionTime = fadeTime;
			_elevationEnabled = false;
			ChangeDataAndNotify();
		}

		internal event SimplifiedElevationDataUpdated SimplifiedElevationUpdated;

		internal event ComplexElevationDataUpdated ComplexElevationUpdated;

		/// <summary>
		/// With _doNotUseInstance off, each read builds a new Material copied from the asset and
		/// records it in the instance list, so a caller should read it once and keep the result.
		/// With the flag on, the shared asset material itself is returned, and any property change
		/// affects every user.
		/// </summary>
		internal Material SimplifiedElevationMaterial
		{
			get
			{
				if (!_doNotUseInstance)
				{
					_simplifiedElevationDisplayMaterialInstance ??= new List<Material>();

					var result = new Material(_simplifiedElevationDisplayMaterial);
					_simplifiedElevationDisplayMaterialInstance.Add(result);
					return result;
				}

				return _simplifiedElevationDisplayMaterial;
			}
		}

		/// <summary>
		/// Raises only one of the two events. In complex mode the stored lists are set to null
		/// after delivery, so a later notification passes null unless new lists are set first. If
		/// nobody is subscribed, nothing is raised and the lists stay stored.
		/// </summary>
		private void ChangeDataAndNotify()
		{
			if (_complexElevationMode)
			{
				if (ComplexElevationUpdated != null)
				{
					ComplexElevationUpdated(_elevationEnabled, _complexVolumesToDisplay, _complexCellsToDisplay, _elevationTransitionTime, _useMinMax);
					_complexVolumesToDisplay = null;
					_complexCellsToDisplay = null;
				}
			}
			else if (SimplifiedElevationUpdated != null)
			{
				SimplifiedElevationUpdated(_elevationEnabled, _simplifiedElevationToDisplay, _elevationTransitionTime, _useMinMax);
			}
		}
	}
}
