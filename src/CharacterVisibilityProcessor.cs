/*
 * Turns the see-through data from CharacterVisibilityData into a screen-space mask texture and a
 * global shader keyword for one camera. EnableCharacterVisibility subscribes to the data's update
 * event and to the zoom value; those callbacks only set flags. PreRenderCharacterVisibility then
 * pulls a snapshot, packs up to 40 cell and 10 character positions into fixed arrays, and redraws
 * the mask through a chain of blits. Between data updates, the mask is redrawn only while the
 * camera moves, the reveal is still growing, or the zoom has changed.
 * PostRenderCharacterVisibility draws the outline and clears the global texture and keyword, so
 * both are live only between the pre- and post-render calls of a frame.
 */
using System;
using Rentetor.Tools;
using Values;
using UnityEngine;

namespace Rentetor.Rendering
{
    [RequireComponent(typeof(CameraProcessor))]
    [SafeInitializeOnLoad]
    public class CharacterVisibilityProcessor : MonoBehaviour
    {
        [SerializeField]
        private CharacterVisibilityData _characterVisibilityData;
        [SerializeField]
        private Color _seeThroughOutlineColor;
        [SerializeField]
        private FloatValue _zoomFactor;
        [SerializeField, Tooltip("This bool prevent camera from preview to be afected by zoom, editor only")]
        private bool _isEditorCamera;

        [NonSerialized]
        private RenderTexture _seeThroughTarget;
        [NonSerialized]
        private RenderTexture _seeThroughTargetB;

        [NonSerialized]
        private Material _outlineMaterial;
        [NonSerialized]
        private Material _seeThrouhCellMaterial;
        [NonSerialized]
        private Material _seeThrouhBlurMaterial;

        private static readonly string _enableSeeThroughKeyword = "ENABLE_SEE_THROUGH";
        private static readonly int _seeThroughOutlineColorID = Shader.PropertyToID("_seeThroughOutlineColor");
        private static readonly int _seeThroughSieUpID = Shader.PropertyToID("_seeThroughSieUp");
        /// <summary>
        /// Always sized to _maximumPossibleCells, with unused slots zeroed. The fixed length
        /// matters because Unity fixes a material's vector array size the first time the array is
        /// set.
        /// </summary>
        private Vector4[] _cellsCoordinates;
        private static int _maximumPossibleCells = 40;

        private Vector4[] _charactersCoordinates;
        private static int _maximumPossibleCharacters = 10;
        /// <summary>
        /// Character count from the previous snapshot. A different count counts as a change without
        /// any position comparison.
        /// </summary>
        private int _previousCharacterQuantity;
        private int _cellQuantity;
        private int _charactersQuantity;

        /// <summary>
        /// Set by VisibilityDataUpdated and consumed in PreRenderCharacterVisibility, so several
        /// updates within one frame lead to a single redraw.
        /// </summary>
        private bool _seeThroughDataDirty;
        private float _sizeUpSpeed = 1f;
        /// <summary>
        /// Growth value of the reveal, sent to shaders as _seeThroughSieUp. It resets to 0.05 when
        /// the characters change and rises on each redraw.
        /// </summary>
        private float _sizeUpAccumulation;

        /// <summary>
        /// Frames counted towards the data's GetDelay before the keyword turns on.
        /// _thisFrameDelayedOnEnable limits the count to one step per pre-render call.
        /// </summary>
        private int _frameDelayedOnEnable = 0;
        private bool _thisFrameDelayedOnEnable;

        private Action _onZoomChangeCallback;
        /// <summary>
        /// Camera movement summed across frames that were not redrawn; it resets to zero whenever
        /// the mask is redrawn.
        /// </summary>
        private float _movementAccumulation = 0f;

        private bool _scheduleZoomUpdate;

        /// <summary>
        /// Cached so the same delegate instance is used when the zoom listener is added and when it
        /// is removed.
        /// </summary>
        private Action OnZoomChangeCallback => _onZoomChangeCallback ?? (_onZoomChangeCallback = ZoomUpdate);
        /// <summary>
        /// These take the material copies owned by the data asset, so every processor using the
        /// same asset writes into the same materials.
        /// </summary>
        private Material OutlineMaterial => _outlineMaterial.IsNull() ? _outlineMaterial = _characterVisibilityData.OutlineMaterial : _outlineMaterial;
        private Material SeeThroughCellMaterial => _seeThrouhCellMaterial.IsNull() ? _seeThrouhCellMaterial = _characterVisibilityData.SeeThrouhCellMaterial : _seeThrouhCellMaterial;
        private Material SeeThrouhBlurMaterial => _seeThrouhBlurMaterial.IsNull() ? _seeThrouhBlurMaterial = _characterVisibilityData.SeeThrouhBlurMaterial : _seeThrouhBlurMaterial;
        /// <summary>
        /// Targets are created on first read. B is released after each redraw, so every redraw
        /// reads SeeThroughTargetB into a fresh temporary.
        /// </summary>
        private RenderTexture SeeThroughTarget => _seeThroughTarget.IsNull() ? InitialiseSeeThroughRenderTarget() : _seeThroughTarget;
        private RenderTexture SeeThroughTargetB => _seeThroughTargetB.IsNull() ? InitialiseSeeThroughRenderTargetB() : _seeThroughTargetB;
        /// <summary>
        /// Allocates the fixed-size arrays, clears any earlier mask and keyword state, then
        /// subscribes. The size-up speed is read only here, so a changed asset speed applies after
        /// the next enable.
        /// </summary>
        internal void EnableCharacterVisibility()
        {
            _charactersCoordinates = new Vector4[_maximumPossibleCharacters];
            _cellsCoordinates = new Vector4[_maximumPossibleCells];
            _sizeUpSpeed = _characterVisibilityData.SeeThrouhSizeUpSpeed;
            DeactivateChracterVisibility();
            _characterVisibilityData.SeeThroughDataUpdated += VisibilityDataUpdated;
            RegisterZoom();
        }
        /// <summary>
        /// Resetting the previous count to 0 makes the first non-empty snapshot after re-enabling
        /// count as a change, which restarts the reveal growth.
        /// </summary>
        internal void DisableChracterVisibility()
        {
            _previousCharacterQuantity = default;
            _sizeUpAccumulation = 0f;
            DeactivateChracterVisibility();
            _characterVisibilityData.SeeThroughDataUpdated -= VisibilityDataUpdated;
            RegisterZoom(false);
        }

        internal void PreRenderCharacterVisibility(float cameraMovement)
        {
            // Cleared at the start of every pre-render call so ScheudleKeywordActivation can
            // advance the delay counter once during this call.
            _thisFrameDelayedOnEnable = false;

            if (_seeThroughDataDirty)
            {
                var data = _characterVisibilityData.GetCellsCoordinates();
                // An inactive snapshot drops the mask and the keyword. The dirty flag is cleared
                // so this does not repeat until the next update.
                if (!data.IsActive)
                {
                    DeactivateChracterVisibility();
                    data.Dispose();
                    _seeThroughDataDirty = false;
                    return;
                }
                // A null array zeroes every slot and sets the count to 0, so the shader sees no
                // cells.
                if (data.CellsPositions == null)
                {
                    _cellsCoordinates = new Vector4[_maximumPossibleCells];
                    for (int i = 0; i < _maximumPossibleCells; i++) _cellsCoordinates[i] = Vector4.zero;
                    _cellQuantity = default;
                }
                else
                {
                    // Positions become Vector4 with w set to 0, and the slots after the copied
                    // ones are zeroed.
                    _cellQuantity = data.CellsPositions.Length;
                    int filledCells = Mathf.Min(_cellQuantity, _maximumPossibleCells);
                    _cellsCoordinates = new Vector4[_maximumPossibleCells];
                    for (int i = 0; i < filledCells; i++) _cellsCoordinates[i] = new Vector4(data.CellsPositions[i].x, data.CellsPositions[i].y, data.CellsPositions[i].z, default);
                    for (int i = filledCells; i < _maximumPossibleCells; i++) _cellsCoordinates[i] = Vector4.zero;
                }
                if (data.CharactersPositions == null)
                {
                    _charactersCoordinates = new Vector4[_maximumPossibleCharacters];
                    for (int i = 0; i < _maximumPossibleCharacters; i++) _charactersCoordinates[i] = Vector4.zero;
                    _charactersQuantity = default;
                }
                else
                {
                    // A change is either a different character count or, with the same count, any
                    // slot moving by more than 0.1 units (squared distance above 0.01).
                    bool detectedChange = false;
                    _charactersQuantity = data.CharactersPositions.Length;
                    int filledCharacters = Mathf.Min(_charactersQuantity, _maximumPossibleCharacters);
                    if (_charactersQuantity != _previousCharacterQuantity) detectedChange = true;
                    _previousCharacterQuantity = _charactersQuantity;
                    var newCoordinates = new Vector4[_maximumPossibleCharacters];
                    // When the count changed, positions are copied without comparison because the
                    // change is already known.
                    if (detectedChange)
                    {
                        for (int i = 0; i < filledCharacters; i++) newCoordinates[i] = new Vector4(data.CharactersPositions[i].x, data.CharactersPositions[i].y, data.CharactersPositions[i].z, default);
                        for (int i = filledCharacters; i < _maximumPossibleCharacters; i++) newCoordinates[i] = Vector4.zero;
                    }
                    else
                    {
                        for (int i = 0; i < filledCharacters; i++)
                        {
                            newCoordinates[i] = new Vector4(data.CharactersPositions[i].x, data.CharactersPositions[i].y, data.CharactersPositions[i].z, default);
                            if (Vector4.SqrMagnitude(_charactersCoordinates[i] - newCoordinates[i]) > 0.01f) detectedChange = true;
                        }
                        for (int i = filledCharacters; i < _maximumPossibleCharacters; i++)
                        {
                            newCoordinates[i] = Vector4.zero;
                            if (Vector4.SqrMagnitude(_charactersCoordinates[i]) > 0.01f) detectedChange = true;
                        }
                    }
                    _charactersCoordinates = newCoordinates;
                    // Only a detected change restarts growth. Jitter below 0.1 units keeps the
                    // current reveal size.
                    if (detectedChange) _sizeUpAccumulation = 0.05f;
                }
                _seeThroughOutlineColor = data.OutlineColor;
                _seeThroughDataDirty = false;
                data.Dispose();
                Shader.SetGlobalTexture(CharacterVisibilityData.SeeThroughTextureID, _seeThroughTarget);
                Shader.SetGlobalColor(_seeThroughOutlineColorID, _seeThroughOutlineColor);
                Shader.SetGlobalFloat(_seeThroughSieUpID, _sizeUpAccumulation);
                UpdateVisibilityTexture();
                ScheudleKeywordActivation();
            }
            else if (_seeThroughTarget.IsNotNull())
            {
                // This branch runs only while target A exists, that is, after a redraw and before
                // the next deactivation.
                _movementAccumulation += cameraMovement;
                // Without new data, the mask is redrawn when summed movement exceeds 0.00008, when
                // growth is still below 1, or when a zoom change was flagged. Otherwise the
                // previous mask is reused.
                if (_movementAccumulation > 0.00008f || _sizeUpAccumulation < 1 || _scheduleZoomUpdate)
                {
                    _movementAccumulation = default;
                    _scheduleZoomUpdate = false;
                    UpdateVisibilityTexture();
                    // Growth advances only on redraw frames. With a speed of 3 at 60 frames per
                    // second, each redraw adds 0.05, so starting from 0.05 it reaches about 1
                    // after 19 frames; after that, growth alone no longer triggers redraws.
                    _sizeUpAccumulation += Time.deltaTime * _sizeUpSpeed;
                    Shader.SetGlobalFloat(_seeThroughSieUpID, _sizeUpAccumulation);
                }
                // The texture and keyword are re-applied every frame because
                // PostRenderCharacterVisibility clears both.
                Shader.SetGlobalTexture(CharacterVisibilityData.SeeThroughTextureID, _seeThroughTarget);
                ScheudleKeywordActivation();
            }
        }

        /// <summary>
        /// Blits the outline buffer onto the camera target with the outline material's first pass
        /// at the current zoom. It then unbinds the see-through texture and disables the keyword
        /// that pre-render set.
        /// </summary>
        internal void PostRenderCharacterVisibility(RenderTexture outlineRenderTarget, RenderTexture cameraActiveRenderTexture)
        {
            var outlineMaterial = OutlineMaterial;
            // The early return also skips the cleanup below, so the see-through texture and
            // keyword stay set.
            if (outlineRenderTarget.IsNull() ||  outlineMaterial.IsNull())
            {
                return;
            }
            outlineMaterial.SetFloat(CharacterVisibilityData.ZoomValueID, _zoomFactor.SafeGetValue());
            Graphics.Blit(outlineRenderTarget, cameraActiveRenderTexture, outlineMaterial, default); //Process outline

            Shader.SetGlobalTexture(CharacterVisibilityData.SeeThroughTextureID, null);
            Shader.DisableKeyword(_enableSeeThroughKeyword);
        }

        internal void VisibilityDataUpdated() => _seeThroughDataDirty = true;

        private void RegisterZoom(bool register = true)
        {
            // With no zoom asset assigned, nothing is registered and zoom changes never schedule a
            // redraw.
            if (_zoomFactor == default) return;

            _zoomFactor.Listen(this, OnZoomChangeCallback, register);
        }

        /// <summary>
        /// Only schedules the redraw; the next pre-render call performs it and clears the flag.
        /// </summary>
        private void ZoomUpdate()
        {
            _scheduleZoomUpdate = true;
        }

        /// <summary>
        /// Skipped while the arrays have never been allocated, as before the first
        /// EnableCharacterVisibility.
        /// </summary>
        private void UpdateVisibilityTexture()
        {
            if (_charactersCoordinates != null)
            {
                var renderTargetA = SeeThroughTarget;
                var renderTargetB = SeeThroughTargetB;
                SeeThroughCellMaterial.SetVectorArray(CharacterVisibilityData.CharactersCoordinatesID, _charactersCoordinates);
                SeeThroughCellMaterial.SetFloat(CharacterVisibilityData.CharactersCoordinatesQtyID, _charactersQuantity);
                SeeThroughCellMaterial.SetFloat(CharacterVisibilityData.ZoomValueID, _zoomFactor.SafeGetValue());

                SeeThroughCellMaterial.SetVectorArray(CharacterVisibilityData.CellsCoordinatesID, _cellsCoordinates);
                SeeThroughCellMaterial.SetFloat(CharacterVisibilityData.CellsCoordinatesQtyID, _cellQuantity);

                SeeThrouhBlurMaterial.SetFloat(CharacterVisibilityData.ZoomValueID, _zoomFactor.SafeGetValue());

                // The blits ping-pong between the targets: cell pass 0 into B, blur pass 0 back
                // into A, blur pass 1 into B, then cell pass 1 into A. A is the source of the
                // first pass and keeps the final mask between frames, while B is only scratch.
                Graphics.Blit(renderTargetA, renderTargetB, SeeThroughCellMaterial, 0);
                //Blur
                Graphics.Blit(renderTargetB, renderTargetA, SeeThrouhBlurMaterial, 0);

                Graphics.Blit(renderTargetA, renderTargetB, SeeThrouhBlurMaterial, 1);
                Graphics.Blit(renderTargetB, renderTargetA, SeeThroughCellMaterial, 1);

                // B is given back after each update; the next update takes a temporary again.
                RenderTexture.ReleaseTemporary(renderTargetB);
                // Clearing the field makes the next SeeThroughTargetB read allocate again rather
                // than return a released texture.
                _seeThroughTargetB = null;
            }
        }

        /// <summary>
        /// Releases whichever temporaries exist and nulls their fields, so later reads create them
        /// again.
        /// </summary>
        private void ClearRenderTexture()
        {
            if (_seeThroughTarget.IsNotNull())
            {
                RenderTexture.ReleaseTemporary(_seeThroughTarget);
                _seeThroughTarget = null;
            }
            if (_seeThroughTargetB.IsNotNull())
            {
                RenderTexture.ReleaseTemporary(_seeThroughTargetB);
                _seeThroughTargetB = null;
            }
        }

        /// <summary>
        /// 640 by 360 with a 24-bit depth buffer in the default HDR format; point filtering keeps
        /// texels unblended when sampled.
        /// </summary>
        private RenderTexture InitialiseSeeThroughRenderTarget()
        {
            _seeThroughTarget = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.DefaultHDR);
            _seeThroughTarget.anisoLevel =0;
            _seeThroughTarget.filterMode = FilterMode.Point;
            _seeThroughTarget.name = "see through target";
            return _seeThroughTarget;
        }

        private RenderTexture InitialiseSeeThroughRenderTargetB()
        {
            _seeThroughTargetB = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.DefaultHDR);
            _seeThroughTargetB.anisoLevel = 0;
            _seeThroughTargetB.filterMode = FilterMode.Point;
            _seeThroughTargetB.name = "see through target B";
            return _seeThroughTargetB;
        }

        /// <summary>
        /// Unbinds the texture before releasing it, zeroes the character slots, and turns the
        /// keyword off with the delay counter reset. The cell slots are left as they are.
        /// </summary>
        private void DeactivateChracterVisibility()
        {
            Shader.SetGlobalTexture(CharacterVisibilityData.SeeThroughTextureID, null);
            ClearRenderTexture();
            if (_charactersCoordinates != null)
            {
                for (int i = 0; i < _maximumPossibleCharacters; i++) _charactersCoordinates[i] = Vector4.zero;
            }
            RemoveKeywordActivation();
        }

        /// <summary>
        /// Counts at most once per pre-render call. With GetDelay 2, the counter reaches 3 on the
        /// third call, and the keyword turns on from then until RemoveKeywordActivation resets the
        /// counter.
        /// </summary>
        private void ScheudleKeywordActivation()
        {
            if (!_thisFrameDelayedOnEnable)
            {
                _thisFrameDelayedOnEnable = true;
                _frameDelayedOnEnable++;
                if (_frameDelayedOnEnable > _characterVisibilityData.GetDelay)
                {
                    Shader.EnableKeyword(_enableSeeThroughKeyword);
                }
            }
        }

        private void RemoveKeywordActivation()
        {
            Shader.DisableKeyword(_enableSeeThroughKeyword);
            _frameDelayedOnEnable = default;
        }
    }
}
