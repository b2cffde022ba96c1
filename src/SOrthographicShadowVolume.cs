/*
 * A serializable shadow box holding position and size as Vector4 and a simple-shade flag, with two
 * mirror operations.
 */
using System;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.Rendering
{
    [Serializable]
    public struct SOrthographicShadowVolume
    {
        private static readonly Vector3 FlipXPlan = new Vector3(-1, 1).normalized;
        private static readonly Vector3 FlipYPlan = new Vector3(1, -1).normalized;
        
        [SerializeField] private Vector4 _position;
        [SerializeField] private Vector4 _size;

        [SerializeField, HideInInspector] private bool _simpleShade;
        
        internal Vector4 Position 
        {
            get => _position;
            set => _position = value;
        }

        internal Vector4 Size 
        {
            get => _size;
            set => _size = value;
        }
        
        internal bool SimpleShade 
        {
            get => _simpleShade; 
            set => _simpleShade = value;
        }
        
        internal void FlipX()
        {
            // Reflecting across the normal (−1,1,0)/√2 swaps x and y and keeps z. The Vector3
            // conversion drops w, so (2,5,1,w) becomes (5,2,1,0).
            _position = Vector3.Reflect(_position, FlipXPlan);
            _size = Vector3.Reflect(_size, FlipXPlan);
        }
        
        internal void FlipY()
        {
            // This normal is the negation of FlipXPlan, which gives the same reflection, so this
            // also swaps x and y.
            _position = Vector3.Reflect(_position, FlipYPlan);
            _size = Vector3.Reflect(_size, FlipYPlan);
        }
    }
}
