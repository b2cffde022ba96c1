/*
 * Debug helper that runs a visibility query for a fixed list of cells and labels each result in
 * the scene with a spawned text mesh. TestVisibility sends cellToTest to
 * _visibilityData.FillCellVisibility, then, unless _noLog is set, sizes the _helpers array, spawns
 * missing labels from the prefab and writes each result's state, value, grid cell and position
 * into them. Update can call it on a timer, and Clear destroys the spawned labels.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rentetor.Rendering
{
    public class CaracterTestVisibility : MonoBehaviour
    {
        [SerializeField]
        private CharacterVisibilityData _visibilityData;
        [SerializeField]
        private Vector4[] cellToTest;
        [SerializeField]
        private TextMesh _prefabTextToSpawn;
        [SerializeField]
        private bool _enableTimer;
        [SerializeField]
        private bool _noLog;
        [SerializeField]
        private TextMesh[] _helpers;

        /// <summary>
        /// Toggled every two seconds by Update; while true, TestVisibility runs on every frame.
        /// </summary>
        private bool _enableTick;
        private float _timer;

        //cache
        private List<SVisibilityResult> _resultCache;
        private List<Vector4> _cellsCache;

        #region Properties

        private List<SVisibilityResult> ResultCache
        {
            get { return _resultCache ??= new List<SVisibilityResult>(500); }
        }

        private List<Vector4> CellsCache
        {
            get { return _cellsCache ??= new List<Vector4>(500); }
        }
        #endregion

        public void TestVisibility()
        {
            if (cellToTest.IsNullOrEmpty())
            {
                Debug.LogWarning("array is NULL");
                return;
            }

            // Unity's overloaded bool comparison makes this true both for an unassigned and for a
            // destroyed data asset.
            if (_visibilityData == false)
            {
                return;
            }
            var result = ResultCache;
            result.Clear();
            var cellArray = CellsCache;
            cellArray.Clear();
            // The list handed to FillCellVisibility is a new copy of cellToTest made on each call.
            cellArray = cellToTest.ToList();
            _visibilityData.FillCellVisibility(cellArray, result);
            if (_noLog)
            {
                return;
            }
            // Labels are rebuilt only when the array is missing or shorter than the cell list:
            // Clear destroys the old label objects and a new empty array of cellToTest.Length
            // slots replaces it, so a longer array from an earlier run is kept as is.
            if (_helpers.IsNullOrEmpty() || _helpers.Length < cellToTest.Length)
            {
                Clear();
                _helpers = new TextMesh[cellToTest.Length];
            }
            var vec = new Vector3(0, 0, 0);
            var visibilityLenght = result.Count;
            for (int i = 0; i < _helpers.Length; i++)
            {
                if (_prefabTextToSpawn)
                {
                    if (_helpers[i] == null)
                    {
                        _helpers[i] = Instantiate(_prefabTextToSpawn);
                    }
                    // Slots past the number of results stay allocated but are hidden, e.g. with 5
                    // helpers and 3 results, labels 3 and 4 are deactivated.
                    if (i >= visibilityLenght)
                    {
                        _helpers[i].gameObject.SetActive(false);
                        continue;
                    }
                    _helpers[i].gameObject.SetActive(true);
                    string txt = "";
                    // Red marks cells that were not queried or lie outside the map, magenta those
                    // off screen, cyan hidden or partly visible ones and green visible ones; any
                    // other value is shown like not_Queried.
                    switch (result[i].VisibilityResult)
                    {
                        case EVisibilityResult.not_Queried:
                            txt = "not_Queried";
                            _helpers[i].color = Color.red;
                            break;
                        case EVisibilityResult.out_Of_map:
                            txt = "out of map";
                            _helpers[i].color = Color.red;
                            break;
                        case EVisibilityResult.out_Of_Screen:
                            txt = "out_Of_Screen";
                            _helpers[i].color = Color.magenta;
                            break;
                        case EVisibilityResult.not_Visible:
                            txt = "not_Visible";
                            _helpers[i].color = Color.cyan;
                            break;
                        case EVisibilityResult.partially_Visible:
                            txt = "partially_Visible";
                            _helpers[i].color = Color.cyan;
                            break;
                        case EVisibilityResult.visible:
                            txt = "visible";
                            _helpers[i].color = Color.green;
                            break;
                        default:
                            txt = "not_Queried";
                            _helpers[i].color = Color.red;
                            break;
                    }
                    txt = txt + " " + result[i].VisibilityValue.ToString();
                    vec = new Vector3(result[i].WorldPosition.x, result[i].WorldPosition.y, result[i].WorldPosition.z);
                    _helpers[i].text = txt + "\n" + new Vector3(result[i].GridPosition.x, result[i].GridPosition.y, result[i].GridPosition.z).ToString();
                    // The label sits at the result's world x and y with z fixed at -0.2, whatever
                    // the result's own z.
                    vec.z = -0.2f;
                    _helpers[i].transform.position = vec;
                }
            }
        }

        public void Update()
        {
            if (_enableTimer)
            {
                _timer += Time.deltaTime;

                // Subtracting rather than zeroing keeps the overshoot: a timer at 2.1 s flips the
                // tick and restarts at 0.1 s, so the on and off windows stay two seconds long on
                // average.
                if (_timer > 2.0f)
                {
                    _enableTick = !_enableTick;
                    _timer -= 2.0f;
                }

                if (_enableTick)
                {
                    TestVisibility();
                }
            }
        }
        public void Clear()
        {
            if (_helpers.IsNullOrEmpty())
                return;
            for (int i = 0; i < _helpers.Length; i++)
            {
                // Only the label game objects are destroyed; the array itself keeps its slots.
                if (_helpers[i])
                {
                    _helpers[i].gameObject.SafeDestroy();
                }
            }
        }
    }
}
