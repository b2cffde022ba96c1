using System;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.Rendering;


#if UNITY_EDITOR
using UnityEditor;
using UnityEditor.ProjectWindowCallback;
#endif
namespace Rentetor.Rendering
{
    internal class CharacterVisibilityCoordinates : IPoolable, IDisposable
    {
        [SerializeField]
        private Vector3[] _cellsPositions;
        [SerializeField]
        private Vector3[] _charactersPositions;
        [SerializeField]
        private Color _seeThroughColor;
        [SerializeField]
        private bool _isActive;

        #region Properties

        public Vector3[] CellsPositions { get => _cellsPositions; set => _cellsPositions = value; }
        public Vector3[] CharactersPositions { get => _charactersPositions; set => _charactersPositions = value; }
        /// <summary>
        /// keep this just in case one day it will not be active to save a lots of performance
        /// </summary>
        public bool IsActive { get => _isActive; set => _isActive = value; }
        public Color OutlineColor { get => _seeThroughColor; set => _seeThroughColor = value; }
        #endregion

        #region interfarces
        public void Dispose()
        {
            StaticPooler.Free(this);
        }
        public void Prepare()
        {
            DefaultValues();
        }
        public void ResetElement()
        {
            DefaultValues();
        }

        private void DefaultValues()
        {
            _isActive = false;
            _cellsPositions = null;
            _charactersPositions = null;
            _seeThroughColor = Color.cyan;
        }

        #endregion
    }
}
