/*
 * Draws the elevation focus effect on a camera image: the frame is desaturated, and the focus area
 * comes from a mask the shader builds from cell and volume coordinates.
 * EnableElevationRangeDisplay subscribes to the data asset's complex update event and takes a
 * material. It must run before RenderElevationFocus, which is called per frame with the camera
 * target and the camera movement. Updates set opacity and blend targets, and each frame those
 * values are damped toward them. While a blend is in progress, the masks of the previous and the
 * new focus state are both drawn and mixed. Render textures are temporary, created lazily and
 * released when the effect is hidden or disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rentetor.Rendering
{
	public class ElevationFocusProcessor : MonoBehaviour
	{
		[SerializeField] private ElevationFocusData _elevationData = default;

		[NonSerialized] private Material _elevationInstance;
		[NonSerialized] private RenderTexture _desaturatedFrame;
		[NonSerialized] private RenderTexture _focusMask;
		[NonSerialized] private RenderTexture _focusMaskBis;
		[NonSerialized] private RenderTexture _focusMaskPreRendered;

		/// <summary>
		/// Array capacities sent to the shader; lists longer than these are clamped with an error.
		/// </summary>
		private const int _CELLS_MAX = 512;
		private const int _VOLUMES_MAX = 64;
		private const float _SMOOTH_DAMP_PRECISION = 0.01f;
		private const float _OPACITY_PRECISION = 0.0001f;

		private Vector4[] _cellCoords;
		private Vector4[] _volCoords;
		private Vector4[] _volSizes;

		/// <summary>
		/// Allocated once at full capacity, so every SetVectorArray call passes an array of the
		/// same length.
		/// </summary>
		private Vector4[] CellCoords => _cellCoords ??= new Vector4[_CELLS_MAX];
		private Vector4[] VolCoords => _volCoords ??= new Vector4[_VOLUMES_MAX];
		private Vector4[] VolSizes => _volSizes ??= new Vector4[_VOLUMES_MAX];

		private bool _useMinMax = true;

		private float _lastTime;
		private float _deltaTime;

		private float _opacityVelocity;
		private float _opacityCurrent;
		private float _opacityTarget;

		private float _elevationVelocity;
		private float _elevationTarget;
		private float _elevationCurrent;

		private float _blendVelocity;
		private float _blendCurrent;
		/// <summary>
		/// Blend runs from 0 to 1, where 1 means the switch to the target state is finished; the
		/// shader receives 1 minus this value as masksBlend.
		/// </summary>
		private float _blendTarget = 1f;
		private float _blendTime;
		/// <summary>
		/// Camera movement summed across frames; compared with a small threshold to decide whether
		/// the cached mask must be rebuilt.
		/// </summary>
		private float _movementAccumulation;
		private bool _refreshCells = true;
		/// <summary>
		/// Forces the next masked render to rebuild the cached pre-rendered mask even without
		/// camera movement.
		/// </summary>
		private bool _renderAtLeastOnce;
		/// <summary>
		/// _previousState holds the focus being faded out and _targetState the focus being faded
		/// in.
		/// </summary>
		private readonly FocusState _previousState = new();
		private readonly FocusState _targetState = new();

		private RenderTexture DesaturatedFrame
		{
			get
			{
				if (_desaturatedFrame.IsNull())
				{
					InitialiseDesaturatedFrameTarget();
				}

				return _desaturatedFrame;
			}
		}

		/// <summary>
		/// Lazily takes a 640 by 360 temporary target with point filtering; after
		/// ClearRenderTexture nulls the field, the next read takes a fresh one.
		/// </summary>
		private RenderTexture FocusMask
		{
			get
			{
				if (_focusMask.IsNull())
				{
					_focusMask = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.ARGBHalf);
					_focusMask.anisoLevel = 0;
					_focusMask.filterMode = FilterMode.Point;
					_focusMask.name = "focus Mask";
				}

				return _focusMask;
			}
		}

		private RenderTexture FocusMaskBis
		{
			get
			{
				if (_focusMaskBis.IsNull())
				{
					_focusMaskBis = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.ARGBHalf);
					_focusMaskBis.anisoLevel = 0;
					_focusMaskBis.filterMode = FilterMode.Point;
					_focusMaskBis.name = "focus Mask Bis";
				}

				return _focusMaskBis;
			}
		}

		/// <summary>
		/// Keeps the target state's mask between frames so that still frames can skip the full cell
		/// and volume pass.
		/// </summary>
		private RenderTexture FocusMaskPreRendered
		{
			get
			{
				if (_focusMaskPreRendered.IsNull())
				{
					_focusMaskPreRendered = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.ARGBHalf);
					_focusMaskPreRendered.anisoLevel = 0;
					_focusMaskPreRendered.filterMode = FilterMode.Point;
					_focusMaskPreRendered.name = "focus Mask PreRendered";
				}

				return _focusMaskPreRendered;
			}
		}

		private void OnDestroy()
		{
			CleanStates();
			ClearRenderTexture();
		}

		/// <summary>
		/// Must run before RenderElevationFocus, because it sets _elevationInstance; without a data
		/// asset it only logs a warning. Only the complex event is subscribed here.
		/// </summary>
		internal void EnableElevationRangeDisplay()
		{
			if (_elevationData != null)
			{
				_elevationData.ComplexElevationUpdated += UpdateComplexElevationFocus;
				_elevationInstance = _elevationData.SimplifiedElevationMaterial;
				_previousState.Clear();
				_targetState.Clear();
				InitSmoothDampVars();
			}
			else
			{
				Debug.LogWarning("Data object Missing on Elevation Range Processor on camera, display range will not work", this);
			}
		}

		/// <summary>
		/// Unsubscribes, then empties both focus states and returns all temporary targets.
		/// </summary>
		internal void DisableElevationRangeDisplay()
		{
			if (_elevationData != null)
			{
				_elevationData.ComplexElevationUpdated -= UpdateComplexElevationFocus;
			}

			CleanStates();
			ClearRenderTexture();
		}

		internal void RenderElevationFocus(RenderTexture cameraTarget, float cameraMovement)
		{
			UpdateDeltaTime();
			_movementAccumulation += cameraMovement;
			// Example: moves of 0.00002 per frame give totals of 0.00002, 0.00004 and 0.00006;
			// only the third passes the threshold, and the sum restarts at that frame's 0.00002
			// rather than at zero.
			if (_movementAccumulation > 0.00004f)
			{
				_refreshCells = true;
				_movementAccumulation = cameraMovement;
			}
			else
			{
				_refreshCells = false;
			}

			// Opacity fades toward 0 or 1 over _blendTime; once it drops to 0.0001 or below, the
			// effect is hidden and its textures are released.
			_opacityCurrent = TrySmoothDamp(_opacityCurrent, _opacityTarget, ref _opacityVelocity, _blendTime, out var _);
			_elevationInstance.SetFloat(ElevationFocusData._opacityID, _opacityCurrent);
			if (IsRenderVisible())
			{
				RenderComplexElevationFocus(cameraTarget);
			}
			else
			{
				ClearRenderTexture();
			}
		}

		/// <summary>
		/// Starts hidden at opacity 0 with the blend settled at 1, so the first complex update
		/// snaps instead of cross-fading.
		/// </summary>
		private void InitSmoothDampVars()
		{
			_lastTime = Time.time;
			_deltaTime = Time.deltaTime;

			_blendVelocity = _opacityVelocity = 0f;
			_opacityCurrent = _opacityTarget = 0f;
			_blendCurrent = _blendTarget = 1f;
		}

		/// <summary>
		/// Delta time is measured between calls to RenderElevationFocus, not per engine frame.
		/// </summary>
		private void UpdateDeltaTime()
		{
			var time = Time.time;
			_deltaTime = time - _lastTime;
			_lastTime = time;
		}

		private void CleanStates()
		{
			_previousState.Clear();
			_targetState.Clear();
		}

		/// <summary>
		/// Builds the focus mask for one state into targetRenderTexture, using supportRenderTexture
		/// as scratch. When preRendered is given, the output of shader pass 5 is cached there, and
		/// pass 7 reuses it on frames where the cells need no refresh; without it, pass 5 runs
		/// every time.
		/// </summary>
		private void GenerateRenderTargetMask(Material elevationInstance, FocusState focus, RenderTexture supportRenderTexture, RenderTexture targetRenderTexture, RenderTexture preRendered = null)
		{
			var cells = focus.ComplexCellsList;
			var totalCells = focus.ComplexCellsListSize;

			//1/4 manage cells positions/count.
			//===============================
			if (!cells.IsNullOrEmpty())
			{
				// Example: 600 cells are clamped to 512, and only the first 512 are copied.
				if (totalCells > _CELLS_MAX)
				{
					Debug.LogError($"The shader can't manage more than {_CELLS_MAX} cells and you try to use {totalCells} of them.\n" + $"The cells count will be clamped to {_CELLS_MAX}", this);
					totalCells = _CELLS_MAX;
				}

				var cellsCoords = CellCoords;
				// Only the first totalCells slots are overwritten; later slots keep earlier
				// values, and the count sent below tells the shader how many apply.
				for (var i = 0; i < totalCells; i++)
				{
					if (i >= cellsCoords.Length)
					{
						Debug.LogWarning("ElevationFocusProcessor.GenerateRenderTargetMask complexCellsListSize is out of bounds!", this);
					}
					else
					{
						cellsCoords[i] = cells[i];
					}
				}

				if (cellsCoords.Length > 0)
				{
					elevationInstance.SetVectorArray(ElevationFocusData._cellsCoordinatesID, cellsCoords);
				}

				elevationInstance.SetFloat(ElevationFocusData._cellsCoordinatesQtyID, totalCells);
			}
			else
			{
				elevationInstance.SetFloat(ElevationFocusData._cellsCoordinatesQtyID, 0);
			}

			//2/4 manage volumes positions/sizes/count.
			//===============================
			var volumes = focus.ComplexVolumesList;
			var totalVolumes = focus.ComplexVolumesListSize;
			if (!volumes.IsNullOrEmpty())
			{
				if (totalVolumes > _VOLUMES_MAX)
				{
					Debug.LogError($"The shader can't manage more than {_VOLUMES_MAX} volumes and you try to use {totalVolumes} of them.\n" + $"The volumes count will be clamped to {_VOLUMES_MAX}", this);
					totalVolumes = _VOLUMES_MAX;
				}

				var volumesCoords = VolCoords;
				var volumesSizes = VolSizes;
				// Each volume's position and size go to the same index of two parallel arrays.
				for (var i = 0; i < totalVolumes; i++)
				{
					var vol = volumes[i];
					volumesCoords[i] = vol.Position;
					volumesSizes[i] = vol.Size;
				}

				elevationInstance.SetFloat(ElevationFocusData._volumesCoordinatesQtyID, totalVolumes);
				elevationInstance.SetVectorArray(ElevationFocusData._volumesCoordinatesID, volumesCoords);
				elevationInstance.SetVectorArray(ElevationFocusData._volumesSizesID, volumesSizes);
			}
			else
			{
				elevationInstance.SetFloat(ElevationFocusData._volumesCoordinatesQtyID, 0);
			}

			//3/4 Fill volumes/Cells positions.
			//===============================
			if (_refreshCells || _renderAtLeastOnce || preRendered == null)
			{
				Graphics.Blit(null, supportRenderTexture, elevationInstance, 5);
				if (preRendered != null)
				{
					// Only a call with a cache clears the flag, so drawing the previous state
					// leaves the pending rebuild in place for the target state.
					_renderAtLeastOnce = false;
					Graphics.Blit(supportRenderTexture, preRendered);
				}
			}
			else
			{
				Graphics.Blit(preRendered, supportRenderTexture, elevationInstance, 7);
			}

			// Pass 6 produces the final mask from the scratch texture, whether that was rebuilt or
			// restored from the cache.
			Graphics.Blit(supportRenderTexture, targetRenderTexture, elevationInstance, 6);

			//4/4 if allowed do a Min&Max
			//===============================
			if (_useMinMax)
			{
				// Passes 3 and 4 ping-pong between the two textures in the order 3, 4, 4, 3, which
				// leaves the result back in targetRenderTexture.
				Graphics.Blit(targetRenderTexture, supportRenderTexture, elevationInstance, 3);
				Graphics.Blit(supportRenderTexture, targetRenderTexture, elevationInstance, 4);
				Graphics.Blit(targetRenderTexture, supportRenderTexture, elevationInstance, 4);
				Graphics.Blit(supportRenderTexture, targetRenderTexture, elevationInstance, 3);
			}
		}

		private void RenderComplexElevationFocus(RenderTexture cameraTarget)
		{
			// valuesChanged is true while the blend is moving and on the frame it snaps to 1;
			// after that only the target mask is drawn.
			_blendCurrent = TrySmoothDamp(_blendCurrent, _blendTarget, ref _blendVelocity, _blendTime, out var valuesChanged);
			_elevationInstance.SetFloat(ElevationFocusData._zoomValueID, _elevationData.GetZoomValue);

			var desaturatedFrame = DesaturatedFrame;
			// Clears the desaturated frame to black and restores the previously active target
			// afterward.
			var backupRT = RenderTexture.active;
			RenderTexture.active = desaturatedFrame;
			GL.Clear(true, true, Color.black);
			RenderTexture.active = backupRT;

			if (valuesChanged)
			{
				// Both masks use desaturatedFrame as scratch, so they must be drawn before pass 1
				// writes the desaturated camera image into it. The previous state has no cache and
				// always runs the full pass.
				GenerateRenderTargetMask(_elevationInstance, _targetState, desaturatedFrame, FocusMask, FocusMaskPreRendered);
				GenerateRenderTargetMask(_elevationInstance, _previousState, desaturatedFrame, FocusMaskBis);
				Graphics.Blit(cameraTarget, desaturatedFrame, _elevationInstance, 1);
				_elevationInstance.SetTexture(ElevationFocusData._maskTexID, FocusMask);
				_elevationInstance.SetTexture(ElevationFocusData._maskTexBID, FocusMaskBis);
				// Example: right after a switch the blend is 0, so masksBlend is 1; masksBlend
				// falls to 0 as the blend reaches 1.
				_elevationInstance.SetFloat(ElevationFocusData._masksBlendID, 1 - _blendCurrent);
				Graphics.Blit(desaturatedFrame, cameraTarget, _elevationInstance, 2);
			}
			//no changes detected
			else
			{
				GenerateRenderTargetMask(_elevationInstance, _targetState, desaturatedFrame, FocusMask, FocusMaskPreRendered);
				Graphics.Blit(cameraTarget, desaturatedFrame, _elevationInstance, 1);
				_elevationInstance.SetTexture(ElevationFocusData._maskTexID, FocusMask);
				_elevationInstance.SetFloat(ElevationFocusData._masksBlendID, 0);
				Graphics.Blit(desaturatedFrame, cameraTarget, _elevationInstance, 2);
			}
		}

		/// <summary>
		/// Builds the mask with elevation-based pass 0 instead of cell and volume lists; the
		/// elevation value is damped toward its target over _blendTime.
		/// </summary>
		private void RenderSimplifiedElevationFocus(RenderTexture cameraTarget)
		{
			//compute elevation
			_elevationCurrent = TrySmoothDamp(_elevationCurrent, _elevationTarget, ref _elevationVelocity, _blendTime, out _);

			//Compute target render
			_elevationInstance.SetFloat(ElevationFocusData._elevationID, _elevationCurrent);
			_elevationInstance.SetFloat(ElevationFocusData._zoomValueID, _elevationData.GetZoomValue);
			Graphics.Blit(null, FocusMask, _elevationInstance, 0);

			//Remove Sliver on boundaries
			if (_useMinMax)
			{
				// Only two min/max passes run here, ending back in FocusMask.
				Graphics.Blit(FocusMask, FocusMaskBis, _elevationInstance, 3);
				Graphics.Blit(FocusMaskBis, FocusMask, _elevationInstance, 4);
			}

			_elevationInstance.SetTexture(ElevationFocusData._maskTexID, FocusMask);

			//Grayscale all level
			Graphics.Blit(cameraTarget, DesaturatedFrame, _elevationInstance, 1);

			//Set original level only on the focus area, in pass 2 of shader
			Graphics.Blit(DesaturatedFrame, cameraTarget, _elevationInstance, 2);
		}

		/// <summary>
		/// Empties both complex states and sets new targets; while hidden, the elevation jumps
		/// straight to the new value, so no fade from an old value shows when the effect appears.
		/// </summary>
		internal void UpdateSimpleElevationFocus(bool elevationEnabled, int elevationToDisplay, float elevationTransitionTime, bool useMinMax)
		{
			CleanStates();
			_useMinMax = useMinMax;
			_blendTime = elevationTransitionTime;
			_opacityTarget = elevationEnabled ? 1f : 0f;
			_elevationTarget = elevationToDisplay;

			if (!IsRenderVisible())
			{
				_elevationVelocity = 0f;
				_elevationCurrent = _elevationTarget;
			}
		}

		/// <summary>
		/// Handler for ComplexElevationUpdated. While hidden, the new state replaces the old one at
		/// once, with no cross-fade.
		/// </summary>
		internal void UpdateComplexElevationFocus(bool elevationEnabled, List<SOrthographicShadowVolume> volumesToDisplay, List<Vector4> cellsToDisplay, float elevationTransitionTime, bool useMinMax)
		{
			_useMinMax = useMinMax;
			_opacityTarget = elevationEnabled ? 1f : 0f;
			_blendTime = elevationTransitionTime;
			_blendTarget = 1f;

			if (!IsRenderVisible())
			{
				_blendVelocity = 0f;
				_blendCurrent = _blendTarget;
				_previousState.Clear();
				_targetState.Setup(cellsToDisplay, volumesToDisplay, elevationEnabled);
			}
			else
			{
				// A new cross-fade starts only when the current one is at least halfway, at a
				// blend of 0.5 or more. The old target becomes the previous state, and the blend
				// is mirrored: 1 becomes 0 and 0.7 becomes 0.3. Below halfway, the previous state
				// is kept, only the target is replaced, and the fade continues from the current
				// blend.
				if (_blendCurrent >= _blendTarget - _blendCurrent)
				{
					_previousState.Setup(_targetState);
					_blendCurrent = _blendTarget - _blendCurrent;
				}
				_targetState.Setup(cellsToDisplay, volumesToDisplay, elevationEnabled);
				// The cached mask holds the old state, so the next frame redraws it.
				_renderAtLeastOnce = true;
			}
		}

		private void InitialiseDesaturatedFrameTarget()
		{
			// Full 1920 by 1080 target, also used as scratch while the masks are generated.
			_desaturatedFrame = RenderTexture.GetTemporary(1920, 1080, 24, RenderTextureFormat.ARGBHalf);
			_desaturatedFrame.anisoLevel = 0;
			_desaturatedFrame.filterMode = FilterMode.Point;
			_desaturatedFrame.name = "desaturated Frame";
		}

		private bool IsRenderVisible()
		{
			return _opacityCurrent > _OPACITY_PRECISION;
		}

		/// <summary>
		/// Gives the temporary targets back; the cached mask goes with them, so the next visible
		/// frame redraws it.
		/// </summary>
		private void ClearRenderTexture()
		{
			_renderAtLeastOnce = true;
			if (_desaturatedFrame.IsNotNull())
			{
				_desaturatedFrame.ReleaseTemporary();
				_desaturatedFrame = null;
			}

			if (_focusMask.IsNotNull())
			{
				_focusMask.ReleaseTemporary();
				_focusMask = null;
			}

			if (_focusMaskBis.IsNotNull())
			{
				_focusMaskBis.ReleaseTemporary();
				_focusMaskBis = null;
			}

			if (_focusMaskPreRendered.IsNotNull())
			{
				_focusMaskPreRendered.ReleaseTemporary();
				_focusMaskPreRendered = null;
			}
		}

		private bool BlendingReachTarget(float current, float target)
		{
			return Mathf.Abs(target - current) < _SMOOTH_DAMP_PRECISION;
		}

		/// <summary>
		/// Snaps to the target within 0.01 and zeroes the velocity. Example: current 0.995 with
		/// target 1 returns 1 with hasChanged true; the next call, with current already at 1,
		/// reports hasChanged false. The step uses the delta from UpdateDeltaTime.
		/// </summary>
		private float TrySmoothDamp(float current, float target, ref float velocity, float smoothTime, out bool hasChanged)
		{
			hasChanged = target != current;
			if (BlendingReachTarget(current, target))
			{
				velocity = 0f;
				return target;
			}

			var result = Mathf.SmoothDamp(current, target, ref velocity, smoothTime, float.MaxValue, _deltaTime);
			hasChanged = true;
			if (BlendingReachTarget(result, target))
			{
				velocity = 0f;
				result = target;
			}

			return result;
		}

		/// <summary>
		/// One focus description made of cell coordinates, volumes and an enabled flag; Clear
		/// empties the lists in place rather than dropping them.
		/// </summary>
		private class FocusState
		{
			private List<Vector4> _complexCellsToDisplay;
			private List<SOrthographicShadowVolume> _complexVolumesToDisplay;
			private bool _enabled;

			internal List<Vector4> ComplexCellsList => _complexCellsToDisplay;
			internal List<SOrthographicShadowVolume> ComplexVolumesList => _complexVolumesToDisplay;
			internal int ComplexCellsListSize => _complexCellsToDisplay.SafeCount();
			internal int ComplexVolumesListSize => _complexVolumesToDisplay.SafeCount();

			internal bool Enabled
			{
				get => _enabled;
				set => _enabled = value;
			}

			/// <summary>
			/// Copies another state's contents through the same path as a fresh update.
			/// </summary>
			internal void Setup(FocusState source)
			{
				Setup(source._complexCellsToDisplay, source._complexVolumesToDisplay, source._enabled);
			}

			internal void Setup(List<Vector4> complexCellsToDisplay, List<SOrthographicShadowVolume> complexVolumesToDisplay, bool enabled)
			{
				_complexCellsToDisplay = _complexCellsToDisplay.Synchronize(complexCellsToDisplay);
				_complexVolumesToDisplay = _complexVolumesToDisplay.Synchronize(complexVolumesToDisplay);
				_enabled = enabled;
			}

			internal void Clear()
			{
				_enabled = false;
				_complexCellsToDisplay?.Clear();
				_complexVolumesToDisplay?.Clear();
			}
		}
	}
}
