using Rentetor.Tools;
using UnityEngine;
using UnityEngine.Rendering;


#if UNITY_EDITOR
using UnityEditor;
using UnityEditor.ProjectWindowCallback;
#endif
namespace Rentetor.Rendering
{
    public struct SVisibilityResult
    {
        private EVisibilityResult _visibilityResult;
        private float _visibilityValue;
        private Vector3Int _gridPosition;
        private Vector4 _worldPosition;

        public EVisibilityResult VisibilityResult { get => _visibilityResult; set => _visibilityResult = value; }
        public float VisibilityValue { get => _visibilityValue; set => _visibilityValue = value; }
        public Vector3Int GridPosition { get => _gridPosition; set => _gridPosition = value; }
        public Vector4 WorldPosition { get => _worldPosition; set => _worldPosition = value; }

        public void Initialise(Vector4 worldPosition)
        {
            _visibilityResult = EVisibilityResult.not_Queried;
            _visibilityValue = 0f;
            _gridPosition = Vector3Int.zero;
            _worldPosition = worldPosition;
        }
    }
}
