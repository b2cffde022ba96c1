/*
 * Maps tiles to shadow configs by tile asset name and turns a placed tile into orthographic shadow
 * volumes. The table's FillVolumes looks the tile's name up in a serialized name-keyed dictionary
 * and falls back to a default config. Either way, it hands off to TileShadow.FillVolumes. That
 * method adds nothing when the config does not receive (for receiver requests) or cast (for caster
 * requests). Otherwise it reads flips from the tile's matrix scale, then either builds one box
 * from a gameplay tile's size or expands the config's own receiver or caster volumes at the cell.
 * The editor predicates decide which volume lists the inspector shows.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Tilemaps;

using Rentetor.Tools;
using Rentetor.Tools.Tilemaps;
using Rentetor.MetalSlug.LevelBuilding;
using Sirenix.Utilities;

namespace Rentetor.Rendering
{
    [CreateAssetMenu (menuName = "MetalSlug/Rendering/OrthographicTileShadowTable")]
    public class OrthographicTileShadowTable : RentetorScriptableObject, ISerializationCallbackReceiver
    {
        [SerializeField]
        private TileShadow _defaultShadow;

        /// <summary>
        /// Keyed by tile asset name, so tiles that share a name share one entry; ConstructPair
        /// writes each key back into its TileShadow so the stored name matches the key.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private SerializedTileShadowDictionaryByName _tableByTileName;

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
        }

        public void CallShadowChange()
        {
        }

        /// <summary>
        /// A tile named in the table uses its entry and reports its simplified-shadow flag; any
        /// other tile falls back to the default shadow with the flag left false.
        /// </summary>
        internal void FillVolumes( TilemapExtensions.TilePosition<TileBase> tile, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes, out bool containSimpleShade )
        {
            containSimpleShade = false;
            if( _tableByTileName.TryGetValue( tile.tile.name, out var data ) )
            {
                data.FillVolumes( tile, type, volumes );
                containSimpleShade = data.ReceiveSimplifiedShadows;
                return;
            }

            _defaultShadow.FillVolumes( tile, type, volumes );
        }

        /// <summary>
        /// A shadow config that is also its own dictionary pair: Value returns the object itself,
        /// and the pair key is the stored tile name.
        /// </summary>
        [Serializable]
        public class TileShadow : ShadowConfig, IPair<string, TileShadow>
        {
            /// <summary>
            /// While false, every Show and Use predicate below is true, so the editor shows both
            /// volume lists unconditionally.
            /// </summary>
            [SerializeField]
            [HideInInspector]
            bool _hasTile;

            [SerializeField]
            [HideInInspector]
            string _tileName;

            /// <summary>
            /// Read only through IsGameplayTile by the editor predicates; at runtime FillVolumes
            /// decides by checking whether the tile is an MsTile instead.
            /// </summary>
            [SerializeField]
            [HideInInspector]
            bool _isGamePlayTile;

            /// <summary>
            /// For MsTile tiles, setting this makes the config's own receiver volumes replace the
            /// single box built from the tile's size.
            /// </summary>
            [SerializeField]
            private bool _overrideGameplayReceiverShadow;

            /// <summary>
            /// Same switch as the receiver override, applied to caster volumes.
            /// </summary>
            [SerializeField]
            private bool _overrideGameplayCastShadow;

            private bool IsGameplayTile => _isGamePlayTile;

            public TileShadow()
                : base()
            {
            }
            
            /// <summary>
            /// Copies the two override flags here; the base constructor copies the rest of config.
            /// </summary>
            public TileShadow(TileBase tile, TileShadow config)
                : base(config)
            {
                _overrideGameplayReceiverShadow = config._overrideGameplayReceiverShadow;
                _overrideGameplayCastShadow = config._overrideGameplayCastShadow;
            }

            /// <summary>
            /// True when no tile is bound, or for a gameplay tile that receives shadows, which is
            /// the only case where the receiver override has an effect.
            /// </summary>
            private bool ShowOverrideGameplayReceiveShadow => !_hasTile || IsGameplayTile && _receiveShadow;

            /// <summary>
            /// Example: a non-gameplay tile with receive on shows its receiver volumes directly,
            /// while a gameplay tile with receive on shows them only once the override is set.
            /// </summary>
            private bool UseReceiverVolumes => !_hasTile || _receiveShadow && ( !IsGameplayTile || _overrideGameplayReceiverShadow );

            /// <summary>
            /// Caster counterparts of the two receiver predicates, with the same truth table over
            /// _castShadow and the caster override.
            /// </summary>
            private bool ShowOverrideGameplayCasterShadow => !_hasTile || IsGameplayTile && _castShadow;

            private bool UseCasterVolumes => !_hasTile || _castShadow && ( !IsGameplayTile || _overrideGameplayCastShadow );

            /// <summary>
            /// The base result is checked first, so these predicates can only hide lists the base
            /// would show; any other type falls through to true.
            /// </summary>
            internal override bool EditorShowVolumes( EShadowVolumeType type )
            {
                if( !base.EditorShowVolumes( type ) )
                {
                    return false;
                }

                switch( type )
                {
                    case EShadowVolumeType.Receiver:
                        return UseReceiverVolumes;
                    case EShadowVolumeType.Caster:
                        return UseCasterVolumes;
                    default:
                        return true;
                }
            }

            public void SetKey( TileBase key )
            {
            }

            public TileShadow Value => this;

            string IPair<string, TileShadow>.Key => _tileName;

            /// <summary>
            /// Called by ConstructPair so the pair key matches the dictionary key.
            /// </summary>
            public void SetKey( string key )
            {
                _tileName = key;
            }

            /// <summary>
            /// Nothing is added when the config does not receive (for a receiver request) or cast
            /// (for a caster request), or for any other type.
            /// </summary>
            internal void FillVolumes( TilemapExtensions.TilePosition<TileBase> tile, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes )
            {
                switch( type )
                {
                    case EShadowVolumeType.Receiver:
                        if( !ReceiveShadow )
                        {
                            return;
                        }
                        break;
                    case EShadowVolumeType.Caster:
                        if( !CastShadow )
                        {
                            return;
                        }
                        break;
                    default:
                        return;
                }
                
                // Flip state comes from the tile's transform matrix, not from the config.
                var pos = GetCellPosition( tile );
                // A gameplay tile without the matching override yields one box at the origin sized
                // like the tile. Flips are applied while it still sits at zero, and the cell
                // offset is added afterwards, so each flip acts on the box before it moves.
                if( UseGameplayVolumes( tile, type, out var gameplayTile ) )
                {
                    SOrthographicShadowVolume vol = new SOrthographicShadowVolume { Position = Vector4.zero, Size = ( Vector3 )gameplayTile.Size };
                    if( pos.flipX )
                    {
                        vol.FlipX();
                    }
                    if( pos.flipY )
                    {
                        vol.FlipY();
                    }
                    vol.Position += pos.cell4;
                    volumes.Add( vol );
                }
                else
                {
                    // Otherwise the config's own list for the requested type is expanded at the
                    // cell through the base FillVolumes.
                    switch( type )
                    {
                        case EShadowVolumeType.Receiver:
                            FillVolumes( pos, _receiverVolumes, volumes );
                            break;
                        case EShadowVolumeType.Caster:
                            FillVolumes( pos, _casterVolumes, volumes );
                            break;
                        default:
                            break;
                    }
                }
            }

            /// <summary>
            /// Returns true only for MsTile tiles whose matching override is off; gameplayTile is
            /// set for any MsTile, even when the result is false.
            /// </summary>
            bool UseGameplayVolumes( TilemapExtensions.TilePosition<TileBase> tile, EShadowVolumeType type, out MsTile gameplayTile )
            {
                gameplayTile = null;

                if( tile.tile is MsTile tileGameplay )
                {
                    gameplayTile = tileGameplay;
                    switch( type )
                    {
                        case EShadowVolumeType.Receiver:
                            return !_overrideGameplayReceiverShadow;
                        case EShadowVolumeType.Caster:
                            return !_overrideGameplayCastShadow;
                        default:
                            return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// A negative lossy scale on an axis marks a flip; for example, scale (-1, 1, 1) gives
            /// flipX true and flipY false.
            /// </summary>
            SCellPosition GetCellPosition( TilemapExtensions.TilePosition<TileBase> tile )
            {
                Vector3 scale = tile.matrix.lossyScale;
                var flipX = scale.x < 0f;
                var flipY = scale.y < 0f;
                return new SCellPosition { cell = tile.cell, flipX = flipX, flipY = flipY };
            }
        }

        /// <summary>
        /// Name-keyed dictionary whose stored pairs are the TileShadow values themselves; every
        /// constructor just forwards to the base.
        /// </summary>
        [Serializable]
        private class SerializedTileShadowDictionaryByName : SerializedDictionaryBase<string, TileShadow, TileShadow>
        {
            public SerializedTileShadowDictionaryByName()                                 : base() { }
            public SerializedTileShadowDictionaryByName(IDictionary<string, TileShadow> dictionary) : base( dictionary ) { }
            public SerializedTileShadowDictionaryByName(IEqualityComparer<string> comparer) : base( comparer ) { }
            public SerializedTileShadowDictionaryByName(int capacity)                       : base( capacity ) { }
            public SerializedTileShadowDictionaryByName(IEnumerable<(string, TileShadow)> enumerable) : base( enumerable ) { }

            public SerializedTileShadowDictionaryByName(IDictionary<string, TileShadow> dictionary, IEqualityComparer<string> comparer) : base( dictionary, comparer ) { }
            public SerializedTileShadowDictionaryByName(int capacity,                              IEqualityComparer<string> comparer) : base( capacity, comparer ) { }
            public SerializedTileShadowDictionaryByName(IEnumerable<(string, TileShadow)> enumerable, IEqualityComparer<string> comparer) : base( enumerable, comparer ) { }

            /// <summary>
            /// Stamps the key onto the value and returns it, rather than wrapping the key and value
            /// in a separate pair object.
            /// </summary>
            protected override TileShadow ConstructPair( string key, TileShadow value )
            {
                value.SetKey( key );
                return value;
            }
        }
    }
}
