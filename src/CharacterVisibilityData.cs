/*
 * Holds the see-through and outline materials and settings as a shared asset, and carries the
 * current character and cell positions from gameplay code to the rendering processor. Callers pass
 * positions to RevealSeeTroughCells or DisableSeeTroughCells. These store the positions, set the
 * enabled flag and raise SeeThroughDataUpdated, after which a subscriber pulls a pooled snapshot
 * with GetCellsCoordinates. FillCellVisibility works the other way: it builds one result per
 * queried point and hands the list to any VisibilityQuery subscriber. Each material property
 * clones its serialized material on first access and returns that same copy afterwards, so every
 * reader shares one instance.
 */
using System;
using UnityEngine;
using Rentetor.Tools;
using System.Collections.Generic;

namespace Rentetor.Rendering
{
    [CreateAssetMenu(menuName = "ValleLia/Rendering/CharacterVisibilityData")]
    public class CharacterVisibilityData : RentetorScriptableObject
    {
        /// <summary>
        /// Handlers receive the list built by FillCellVisibility, which already holds one
        /// initialised entry per queried point, together with the serialized sample coordinates.
        /// </summary>
        internal delegate void QueryVisibility(List<SVisibilityResult> cellsToQuerry, Vector4[] visibilityQuerySampleCoordinates);
        internal delegate void VisibilityDataUpdated();

        /// <summary>
        /// Shader property IDs are cached once and shared with the rendering code, so per-frame
        /// property access uses integers rather than strings.
        /// </summary>
        internal static readonly int outlineBufferID = Shader.PropertyToID("_outlineBuffer");
        internal static readonly int CellsCoordinatesID = Shader.PropertyToID("_cellsCoordinates");
        internal static readonly int CharactersCoordinatesID = Shader.PropertyToID("_charactersCoordinates");
        internal static readonly int CellsCoordinatesQtyID = Shader.PropertyToID("_cellsCoordinatesQty");
        internal static readonly int CharactersCoordinatesQtyID = Shader.PropertyToID("_charactersCoordinatesQty");
        internal static readonly int SeeThroughTextureID = Shader.PropertyToID("_seeThroughTexture");
        internal static readonly int ZoomValueID = Shader.PropertyToID("_zoomValue");
        internal static readonly int resultVisibilityProportionID = Shader.PropertyToID("_resultVisibilityProportion");
        internal static readonly int resultVisibilityTypeID = Shader.PropertyToID("_resultVisibilityType");
        internal static readonly int resultVisibilityCellPositionXID = Shader.PropertyToID("_resultVisibilityCellPositionX");
        internal static readonly int resultVisibilityCellPositionYID = Shader.PropertyToID("_resultVisibilityCellPositionY");
        internal static readonly int resultVisibilityCellPositionZID = Shader.PropertyToID("_resultVisibilityCellPositionZ");
        internal static readonly int resultDataVisibilityID = Shader.PropertyToID("_resultDataVisibility");
        internal static readonly int resultDataOutOfScreenID = Shader.PropertyToID("_resultDataOutOfScreen");
        internal static readonly int resultDataOutOfRangeID = Shader.PropertyToID("_resultDataOutOfRange");
        internal static readonly int visibilityQuerySampleCoordinatesID = Shader.PropertyToID("_visibilityQuerySampleCoordinates");
        internal static readonly int ScreenParamsID = Shader.PropertyToID("_ScreenParams");
        internal static readonly int visibilityQuerySampleQuantityID = Shader.PropertyToID("_visibilityQuerySampleQuantity");
        internal static readonly int cellCoordsID = Shader.PropertyToID("_cellCoords");

        [SerializeField]
        private Material _seeThrouhCellMaterial;
        [SerializeField]
        private Material _seeThrouhBlurMaterial;
        [SerializeField]
        private Material _outlineRendererMaterial;
        [SerializeField]
        private Color _seeThroughColor;
        [SerializeField]
        private float _seeThrouhSizeUpSpeed = 3f;
        /// <summary>
        /// Read by the processor through GetDelay. The see-through keyword turns on only once its
        /// per-frame counter exceeds this value, so with 2 it first turns on in the third
        /// pre-render call.
        /// </summary>
        [SerializeField]
        private int _frameDelayedBeforeEnableSeeThrough = 2;
        [SerializeField]
        private bool _disableOutline;
        /// <summary>
        /// Passed unchanged to every VisibilityQuery handler on each query.
        /// </summary>
        [SerializeField]
        private Vector4[] _visibilityQuerySampleCoordinates;
        [NonSerialized]
        private Material _seeThrouhCellMaterialInstance;
        [NonSerialized]
        private Material _seeThrouhBlurMaterialInstance;
        [NonSerialized]
        private Material _outlineRendererMaterialInstance;
        [NonSerialized]
        private Vector3[] _coordinatesToTransparentCells;
        [NonSerialized]
        private Vector3[] _coordinatesToTransparentCharacters;

        [NonSerialized]
        private bool _isSeeThroughEnabled;

        /// <summary>
        /// Each copy is made from its serialized asset on first access, so property changes made at
        /// runtime land on the copy and leave the asset untouched.
        /// </summary>
        internal Material SeeThrouhCellMaterial => _seeThrouhCellMaterialInstance ?? (_seeThrouhCellMaterialInstance = new Material(_seeThrouhCellMaterial));
        internal Material SeeThrouhBlurMaterial => _seeThrouhBlurMaterialInstance ?? (_seeThrouhBlurMaterialInstance = new Material(_seeThrouhBlurMaterial));
        internal Material OutlineMaterial => _outlineRendererMaterialInstance ?? (_outlineRendererMaterialInstance = new Material(_outlineRendererMaterial));
        internal Color OutlineColor => _seeThroughColor;
        internal float SeeThrouhSizeUpSpeed => _seeThrouhSizeUpSpeed;

        public void RevealSeeTroughCells(Vector3[] coordinatesToTransparentCharacters, Vector3[] coordinatesToTransparentCells = null)
        {
            // If both arrays are null or empty, the call turns see-through off instead of enabling
            // it with nothing to show.
            if (coordinatesToTransparentCharacters.IsNullOrEmpty() && coordinatesToTransparentCells.IsNullOrEmpty())
            {
                DisableSeeTroughCells();
                return;
            }

            // The arrays are stored by reference, not copied, so a caller that later changes their
            // contents changes what the next snapshot hands out.
            _coordinatesToTransparentCells = coordinatesToTransparentCells;
            _coordinatesToTransparentCharacters = coordinatesToTransparentCharacters;
            ChangeDataAndNotify(true);
        }

        public void DisableSeeTroughCells()
        {
            // Clearing both arrays before notifying means any snapshot taken afterwards carries
            // nulls and IsActive false.
            _coordinatesToTransparentCells = null;
            _coordinatesToTransparentCharacters = null;
            ChangeDataAndNotify(false);
        }

        /// <summary>
        /// Results are appended, so a reused list must be cleared first or earlier entries are
        /// queried again; with no subscriber they stay as initialised.
        /// </summary>
        public void FillCellVisibility(List<Vector4> cellsToQuerry, List<SVisibilityResult> toFill)
        {

            // Results are created in query order, so entry i of the newly appended block matches
            // cellsToQuerry[i].
            for (int i = 0; i < cellsToQuerry.Count; i++)
            {

                SVisibilityResult res = new SVisibilityResult();
                res.Initialise(cellsToQuerry[i]);
                toFill.Add(res);
            }

            // Handlers get the whole list, including any entries that were already in it before
            // this call.
            VisibilityQuery?.Invoke(toFill, _visibilityQuerySampleCoordinates);
        }

        internal int GetDelay => _frameDelayedBeforeEnableSeeThrough;

        /// <summary>
        /// Raised on every reveal or disable, even when the positions are unchanged. The processor
        /// only sets a dirty flag here and reads the data on its next pre-render step.
        /// </summary>
        internal event VisibilityDataUpdated SeeThroughDataUpdated;
        internal event QueryVisibility VisibilityQuery;

        internal CharacterVisibilityCoordinates GetCellsCoordinates()
        {
            // The snapshot comes from a pool, and the processor calls Dispose on it once it has
            // read it.
            var res = StaticPooler<CharacterVisibilityCoordinates>.Get();
            res.CellsPositions = _coordinatesToTransparentCells;
            res.CharactersPositions = _coordinatesToTransparentCharacters;
            res.IsActive = _isSeeThroughEnabled;
            res.OutlineColor = OutlineColor;
            return res;
        }

        /// <summary>
        /// Re-syncs the runtime outline copy from its asset, then sets or clears the DISABLED
        /// keyword from _disableOutline after the copy.
        /// </summary>
        private void UpdateOutlineMaterial()
        {
            OutlineMaterial.CopyPropertiesFromMaterial(_outlineRendererMaterial);
            if (_disableOutline)
            {
                OutlineMaterial.EnableKeyword("DISABLED");
            }
            else
            {
                OutlineMaterial.DisableKeyword("DISABLED");
            }
        }

        /// <summary>
        /// Re-syncs both see-through copies from their assets, then notifies with the default value
        /// of true. This also sets the enabled flag, so listeners re-read the data as active.
        /// </summary>
        private void UpdateSeeThroughMaterial()
        {
            SeeThrouhBlurMaterial.CopyPropertiesFromMaterial(_seeThrouhBlurMaterial);
            SeeThrouhCellMaterial.CopyPropertiesFromMaterial(_seeThrouhCellMaterial);
            ChangeDataAndNotify();
        }

        /// <summary>
        /// This is the single place the enabled flag changes. It is written before the event fires,
        /// so a handler that takes a snapshot at once sees the new state.
        /// </summary>
        private void ChangeDataAndNotify(bool enable = true)
        {
            _isSeeThroughEnabled = enable;
            SeeThroughDataUpdated?.Invoke();
        }
    }



}
