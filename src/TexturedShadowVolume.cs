/*
 * A pooled, disposable record of a textured shadow: position, size, orientation and texture. Pool
 * takes an instance from StaticPooler and Dispose returns it. Both Prepare and ResetElement
 * restore zeros and Unity's built-in white texture.
 */
using System;
using UnityEngine;
using Rentetor.Tools;

namespace Rentetor.Rendering
{
    internal class TexturedShadowVolume : IPoolable, IDisposable
    {
        [SerializeField] private Vector4 _position;
        [SerializeField] private float _size;
        [SerializeField] private float _shadowDirection;
        [SerializeField] private Texture2D _shadowTexture;
        
        public Vector4 Position { get => _position; set { _position = value; }}
        public float Size { get => _size; set { _size = value; }}
        public float Orientation { get => _shadowDirection; set { _shadowDirection = value; } }
        public Texture2D Texture { get => _shadowTexture; set { _shadowTexture = value; } }
        
        /// <summary>
        /// Returns this instance to the pool, so it should not be used after disposal.
        /// </summary>
        public void Dispose() { StaticPooler.Free<TexturedShadowVolume>(this); }

        public static TexturedShadowVolume Pool() {return StaticPooler<TexturedShadowVolume>.Get(); }
        
        public void Prepare() { DefaultValues(); }
        public void ResetElement() { DefaultValues(); }

        private void DefaultValues() {
            _position = Vector4.zero;
            _size = 0f;
            _shadowDirection = 0f;
            // The default is white rather than null, so an unset texture still has something to
            // sample.
            _shadowTexture = Texture2D.whiteTexture;
        }
    }
}
