/*
 * A ScriptableObject asset that maps animation-name keys to per-animation shadow settings, with
 * one default entry for keys that are not in the table. FillVolumes looks up the key and has the
 * matching entry append caster or receiver volumes for a cell. It also reports whether that entry
 * wants simplified shadows; the default entry never sets that flag. Each entry stores its own key,
 * so the serialized dictionary can rebuild its key–value pairs from the entry alone.
 */
using System;
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.Rendering
{
    [CreateAssetMenu(menuName = "MetalSlug/Rendering/OrthographicCharacterShadowTable")]
    public class OrthographicCharacterShadowTable : RentetorScriptableObject
    {
        [Serializable]
        public class CharacterAnimShadow : ShadowConfig, IPair<string, CharacterAnimShadow>
        {
            public CharacterAnimShadow() : base() { }
            
            /// <summary>
            /// Copies the shadow settings from config and attaches a new animation key.
            /// </summary>
            public CharacterAnimShadow(string animation, CharacterAnimShadow config) : base(config) {
                _animation = animation;
            }
            
            /// <summary>
            /// Hidden in the inspector because ConstructPair writes it from the dictionary key.
            /// </summary>
            [SerializeField][HideInInspector]
            private string _animation;
            
            public void SetKey(string key) => _animation = key;

            public string Key => _animation;            
            /// <summary>
            /// The entry serves as its own pair value, so key and value come from the same object.
            /// </summary>
            public CharacterAnimShadow Value => this;     

            /// <summary>
            /// Caster volumes are added only if CastShadow is set, receiver volumes only if
            /// ReceiveShadow is set.
            /// </summary>
            internal void FillVolumes(SCellPosition cell, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes) {
                // Any other volume type falls through the switch and adds nothing.
                switch(type)
                {
                    case EShadowVolumeType.Caster:
                        if(!CastShadow)
                            break;
                        FillVolumes(cell, _casterVolumes, volumes);
                        break;
                    case EShadowVolumeType.Receiver:
                        if(!ReceiveShadow)
                            break;
                        FillVolumes(cell, _receiverVolumes, volumes);
                        break; 
                }
            }
        }
        
        [Serializable]
        private class SerializedCharacterShadowDictionary : SerializedDictionaryBase<string, CharacterAnimShadow, CharacterAnimShadow>
        {
            public SerializedCharacterShadowDictionary() : base() { }

            public SerializedCharacterShadowDictionary(IDictionary<string, CharacterAnimShadow> dictionary) : base(dictionary) { }

            public SerializedCharacterShadowDictionary(IEqualityComparer<string> comparer) : base(comparer) { }

            public SerializedCharacterShadowDictionary(int capacity) : base(capacity) { }

            public SerializedCharacterShadowDictionary(IEnumerable<(string, CharacterAnimShadow)> enumerable) : base(enumerable) { }

            public SerializedCharacterShadowDictionary(IDictionary<string, CharacterAnimShadow> dictionary, IEqualityComparer<string> comparer) : base(dictionary, comparer) { }

            public SerializedCharacterShadowDictionary(int capacity, IEqualityComparer<string> comparer) : base(capacity, comparer) { }

            public SerializedCharacterShadowDictionary(IEnumerable<(string, CharacterAnimShadow)> enumerable, IEqualityComparer<string> comparer) : base(enumerable, comparer) { }

            protected override CharacterAnimShadow ConstructPair(string key, CharacterAnimShadow value)
            {
                // Writing the key into the value keeps the stored entry's Key equal to the
                // dictionary key it sits under.
                value.SetKey(key);
                return value;
            }
        }
        
        [SerializeField]
        private CharacterAnimShadow _defaultShadow;
        
        [SerializeField]
        private SerializedCharacterShadowDictionary _table;

        internal void FillVolumes(string prefix, SCellPosition position, EShadowVolumeType type, List<SOrthographicShadowVolume> volumes, 
            out bool containSimpleShade)
        {
            // Set first so every early return leaves a defined out value.
            containSimpleShade = false;
            // A null or empty prefix adds no volumes at all, not even the default ones.
            if (prefix.IsNullOrEmpty())
            {
                return;
            }
            
            if (_table.TryGetValue(prefix, out var data))
            {
                data.FillVolumes(position, type, volumes);
                containSimpleShade = data.ReceiveSimplifiedShadows;
                return;
            }

            // Unknown keys fall back to the default entry, and containSimpleShade stays false in
            // that case.
            _defaultShadow.FillVolumes(position, type, volumes);
        }

        public void CallShadowChange()
        {
            
        }
        
    }
}
