/*
 * Sends cover and jump coordinate arrays into the material of a referenced sprite renderer, and
 * switches that material's shader keywords between a minimum, a maximum and a no-cover setup. The
 * material is fetched only in ApplyCoordiates, and the keyword methods dereference it without a
 * check, so ApplyCoordiates must run before any of them.
 */
using UnityEngine;

namespace Rentetor.Rendering
{
    [CreateAssetMenu ( menuName = "MetalSlug/Rendering/TestNavigationArea" )]
    public class TestNavigationArea : RentetorScriptableObject
    {
        [SerializeField]
        private SpriteRenderer _navigation;
        
        private Material _navigationMaterial;

        [SerializeField]
        private Vector4[] _covercoordinates;

        [SerializeField]
        private Vector4[] _jumpCoordinates;

        private void ApplyCoordiates()
        {
            // Uses the renderer's shared material, so the arrays and keywords land on the material
            // asset that every renderer using it shares, not on a per-renderer copy.
            _navigationMaterial = _navigation.sharedMaterial;

            // Each array is uploaded only when it is non-null; the null-conditional calls skip the
            // upload when the renderer has no material.
            if( _covercoordinates != null )
            {
                Vector4[] array = new Vector4[ 30 ];
                for( int i = 0; i < Mathf.Min( _covercoordinates.Length, 30 ); i++ )
                {
                    array[ i ] = _covercoordinates[ i ];
                }

                _navigationMaterial?.SetVectorArray( "_coverCoordinates", _covercoordinates );
            }

            if( _jumpCoordinates != null )
            {
                Vector4[] array = new Vector4[ 60 ];
                for( int i = 0; i < Mathf.Min( _jumpCoordinates.Length, 60 ); i++ )
                {
                    array[ i ] = _jumpCoordinates[ i ];
                }

                _navigationMaterial?.SetVectorArray( "_jumpCoordinates", _jumpCoordinates );
            }
        }

        /// <summary>
        /// Turns on COVER_10 and JUMP_20 and turns off every other cover and jump keyword listed
        /// here, leaving one keyword of each group on.
        /// </summary>
        private void SetMinSpec()
        {
            _navigationMaterial.EnableKeyword( "COVER_10" );
            _navigationMaterial.EnableKeyword( "JUMP_20" );
            _navigationMaterial.DisableKeyword( "NO_COVER" );
            _navigationMaterial.DisableKeyword( "COVER_20" );
            _navigationMaterial.DisableKeyword( "COVER_30" );
            _navigationMaterial.DisableKeyword( "JUMP_30" );
            _navigationMaterial.DisableKeyword( "JUMP_40" );
            _navigationMaterial.DisableKeyword( "JUMP_60" );
        }

        /// <summary>
        /// Mirror of SetMinSpec: COVER_30 and JUMP_60 on, and the other listed cover and jump
        /// keywords off.
        /// </summary>
        private void SetMaxSpec()
        {
            _navigationMaterial.EnableKeyword( "COVER_30" );
            _navigationMaterial.EnableKeyword( "JUMP_60" );
            _navigationMaterial.DisableKeyword( "NO_COVER" );
            _navigationMaterial.DisableKeyword( "COVER_20" );
            _navigationMaterial.DisableKeyword( "COVER_10" );
            _navigationMaterial.DisableKeyword( "JUMP_20" );
            _navigationMaterial.DisableKeyword( "JUMP_30" );
            _navigationMaterial.DisableKeyword( "JUMP_40" );
        }

        /// <summary>
        /// Switches only the cover group to NO_COVER; the jump keywords keep whatever state an
        /// earlier call left.
        /// </summary>
        private void SetNoCoverc()
        {
            _navigationMaterial.EnableKeyword( "NO_COVER" );
            _navigationMaterial.DisableKeyword( "COVER_30" );
            _navigationMaterial.DisableKeyword( "COVER_20" );
            _navigationMaterial.DisableKeyword( "COVER_10" );
        }
    }
}
