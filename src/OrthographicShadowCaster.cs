/*
 * A ScriptableObject registry that collects shadow volumes per caster object and notifies
 * listeners whenever the set changes. Each caster owns one pooled record holding a copy of its
 * volumes. Registering the same caster again replaces that record's contents, and unregistering
 * returns the record to the pool. FillShadowCasterData appends the volumes of every registered
 * caster into one list, and Listen adds or removes both a listener object and its change callback.
 */
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.Rendering
{
    [CreateAssetMenu(menuName = "MetalSlug/Rendering/OrthographicShadowCaster")]
    internal class OrthographicShadowCaster : RentetorScriptableObject
    {
        private class PoolableCasterData : IPoolable
        {
            private Object _caster;
            private PoolableList<SOrthographicShadowVolume> _volumes;

            public Object Caster => _caster;
            
            public void Init(Object caster, List<SOrthographicShadowVolume> volumes)
            {
                _caster = caster;
                // The volumes are structs, so AddRange stores copies and the caller may reuse or
                // clear its own list afterwards.
                _volumes.List.AddRange(volumes);
            }
            
            public void Fill(List<SOrthographicShadowVolume> volumes)
            {
                volumes.AddRange(_volumes.List);
            }

            public void Clear()
            {
                _caster = null;
                _volumes.List.Clear();
            }
            
            /// <summary>
            /// Prepare acquires the pooled list that Init and Clear then reuse. ResetElement frees
            /// that list again.
            /// </summary>
            public void Prepare()
            {
                _caster = null;
                _volumes = PoolableList<SOrthographicShadowVolume>.Pool();
            }

            public void ResetElement()
            {
                _caster = null;
                _volumes.Free();
            }
        }
        
        private List<Object> _listeners;
        private System.Action _onChangeCallBack;
        private List<PoolableCasterData> _casterDatas;
        
        /// <summary>
        /// Both lists are created on first use, so they are never null when accessed.
        /// </summary>
        private List<Object> Listeners => _listeners ?? (_listeners = new List<Object>());
        private List<PoolableCasterData> CasterDatas => _casterDatas ?? (_casterDatas = new List<PoolableCasterData>());
        
        internal void FillShadowCasterData(List<SOrthographicShadowVolume> volumes)
        {
            foreach(var data in CasterDatas)
            {
                data.Fill(volumes);
            }
        }

        internal void RegisterShadow(Object caster, List<SOrthographicShadowVolume> volumes)
        {
            OrthographicShadowFactory.Log($"OrthographicShadowCaster.RegisterShadow", caster);
            
            var list = CasterDatas;
            for(int i = 0, e = list.Count; i < e; ++i)
            {
                var element = list[i];
                if(element.Caster == caster)
                {
                    // Clearing before Init replaces the caster's old volumes instead of appending
                    // to them.
                    element.Clear();
                    element.Init(caster, volumes);
                    CallOnChange();
                    return;
                }
            }

            var newData =  StaticPooler<PoolableCasterData>.Get();
            newData.Init(caster, volumes);
            list.Add(newData);
            
            CallOnChange();
        }

        internal void UnRegisterShadow(Object caster)
        {
            var list = CasterDatas;
            for(int i = 0, e = list.Count; i < e; ++i)
            {
                var element = list[i];
                if(element.Caster == caster)
                {
                    // The method returns right after removing, so the index shift caused by
                    // RemoveAt never affects the loop.
                    list.RemoveAt(i);
                    StaticPooler<PoolableCasterData>.Free(element);
                    CallOnChange();
                    return;
                }
            }
        }

        /// <summary>
        /// The listener object and the callback are tracked separately. Only the callback is
        /// invoked, and removal relies on passing the same delegate that was added.
        /// </summary>
        internal void Listen(Object listener, System.Action callback, bool toggle)
        {
            if(toggle)
            {
                Listeners.Add(listener);
                _onChangeCallBack += callback;
            }
            else
            {
                _onChangeCallBack -= callback;
                Listeners.Remove(listener);
            }
        }

        internal void CallOnChange()
        {
            // With no subscribed callbacks this does nothing.
            _onChangeCallBack?.Invoke();
        }
    }
}
