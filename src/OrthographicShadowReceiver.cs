/*
 * Keeps a registry of shadow-receiving objects as a ScriptableObject asset. Each object gets an
 * integer id from `_idRange` plus a pooled copy of its shadow volumes and a receiver type.
 * `RegisterShadow` either refreshes the entry already held for the same object, keeping its id, or
 * takes a pooled `PoolableReceiverData` and gives it the lowest free id. `UnRegisterShadow`
 * returns the entry to the pool. Both fire the single change delegate that listeners join through
 * `Listen`. Lookups by id (`HasId`, `FillVolumes`) scan the entry list linearly.
 */
using System;
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.Rendering
{
    [CreateAssetMenu(menuName = "MetalSlug/Rendering/" + nameof(OrthographicShadowReceiver))]
    internal class OrthographicShadowReceiver : RentetorScriptableObject
    {
        /// <summary>
        /// Pooled holder for one registration. `Prepare` creates the pooled volume list that
        /// `Init`, `Update`, `Fill` and `Clear` all use, so it must have run before any of them;
        /// `ResetElement` frees that list again.
        /// </summary>
        class PoolableReceiverData : IPoolable
        {
            UnityEngine.Object _receiver;
            int _id;
            PoolableList<SOrthographicShadowVolume> _volumes;
            EShadowReceiverType _type;
            public UnityEngine.Object Receiver => _receiver;
            public int Id => _id;
            public EShadowReceiverType Type => _type;

            /// <summary>
            /// Copies the volumes into its own list instead of keeping the caller's, so the caller
            /// can reuse or clear its list right after registering.
            /// </summary>
            public void Init(UnityEngine.Object receiver, int id, List<SOrthographicShadowVolume> volumes, EShadowReceiverType type)
            {
                _receiver = receiver;
                _id = id;
                _volumes.List.AddRange(volumes);
                _type = type;
            }

            /// <summary>
            /// Replaces the stored volumes and type; the id and receiver set by `Init` stay the
            /// same.
            /// </summary>
            public void Update(List<SOrthographicShadowVolume> volumes, EShadowReceiverType type)
            {
                _volumes.List.Clear();
                _volumes.List.AddRange(volumes);
                _type = type;
            }

            /// <summary>
            /// Appends to the caller's list, so anything already in it is kept; callers wanting
            /// only this receiver's volumes must pass an empty list.
            /// </summary>
            public void Fill(List<SOrthographicShadowVolume> volumes)
            {
                volumes.AddRange(_volumes.List);
            }

            public void Clear()
            {
                _receiver = null;
                _volumes.List.Clear();
            }

            public void Prepare()
            {
                _receiver = null;
                _volumes = PoolableList<SOrthographicShadowVolume>.Pool();
            }

            public void ResetElement()
            {
                _receiver = null;
                _volumes.Free();
            }
        }

        /// <summary>
        /// Divisor that turns an integer id into its float form in `GetFloatId`; with the default
        /// 128, id 5 becomes 5 / 128 = 0.0390625.
        /// </summary>
        [SerializeField]
        float _float2IdFactor = 128f;
        /// <summary>
        /// Inclusive bounds for new ids: `GetUnusedId` tries every value from x through y.
        /// </summary>
        [SerializeField]
        Vector2Int _idRange;
        /// <summary>
        /// Listeners are only added and removed here; notifications go through `_onChangeCallBack`,
        /// not through this list.
        /// </summary>
        List<UnityEngine.Object> _listeners;
        Action _onChangeCallBack;
        List<PoolableReceiverData> _receiverDatas;
        Dictionary<UnityEngine.Object, int> _ids;
        /// <summary>
        /// These collections are created on first use.
        /// </summary>
        List<UnityEngine.Object> Listeners => _listeners ??= new List<UnityEngine.Object>();
        List<PoolableReceiverData> ReceiverDatas => _receiverDatas ??= new List<PoolableReceiverData>();
        Dictionary<UnityEngine.Object, int> Ids => _ids ??= new Dictionary<UnityEngine.Object, int>();

        internal float GetFloatId(int id)
            => id / _float2IdFactor;

        internal bool HasId(int id)
            => TryGetData(id, out _);

        internal Dictionary<UnityEngine.Object, int>.ValueCollection GetIds()
            => Ids.Values;

        internal void FillVolumes(int id, List<SOrthographicShadowVolume> volumes, out EShadowReceiverType type, out UnityEngine.Object receiver)
        {
            if (TryGetData(id, out PoolableReceiverData data))
            {
                type = data.Type;
                receiver = data.Receiver;
                data.Fill(volumes);
            }
            else
            {
                type = EShadowReceiverType.normal;
                receiver = null;
            }
        }

        /// <summary>
        /// The type is picked as floor, then simplified, then normal: floor=true wins even if
        /// simplifiedShadow is also true. A receiver that is already registered keeps its id, gets
        /// its volumes and type replaced, and still fires the change callback.
        /// </summary>
        internal void RegisterShadow(UnityEngine.Object receiver, List<SOrthographicShadowVolume> volumes, out int id, bool floor = false, bool simplifiedShadow = false)
        {
            OrthographicShadowFactory.Log(nameof(OrthographicShadowReceiver) + "." + nameof(RegisterShadow), receiver);
            List<PoolableReceiverData> receiverDatas = ReceiverDatas;
            int count = receiverDatas.Count;
            EShadowReceiverType type = floor ? EShadowReceiverType.floor : simplifiedShadow ? EShadowReceiverType.simplified : EShadowReceiverType.normal;
            for (int i = 0; i < count; i++)
            {
                var data = receiverDatas[i];
                if (data.Receiver == receiver)
                {
                    id = data.Id;
                    data.Update(volumes, type);
                    CallOnChange();
                    return;
                }
            }

            // A new receiver gets the lowest free id; if the whole range is taken, `GetUnusedId`
            // logs an error and the receiver is stored with id 0.
            id = GetUnusedId(receiver);
            Ids.Add(receiver, id);
            var newData = StaticPooler<PoolableReceiverData>.Get();
            newData.Init(receiver, id, volumes, type);
            receiverDatas.Add(newData);
            CallOnChange();
        }

        /// <summary>
        /// Unregistering an object that was never registered finds no match, so nothing changes and
        /// no callback fires.
        /// </summary>
        internal void UnRegisterShadow(UnityEngine.Object receiver)
        {
            List<PoolableReceiverData> receiverDatas = ReceiverDatas;
            for (int i = 0, count = receiverDatas.Count; i < count; i++)
            {
                var data = receiverDatas[i];
                if (data.Receiver == receiver)
                {
                    // The dictionary entry and the list entry are removed together so the two stay
                    // in step, then the data object goes back to the pool.
                    Ids.Remove(receiver);
                    receiverDatas.RemoveAt(i);
                    StaticPooler<PoolableReceiverData>.Free(data);
                    CallOnChange();
                    return;
                }
            }
        }

        /// <summary>
        /// true subscribes and false unsubscribes; as with any delegate, adding the same callback
        /// twice makes it run twice per change until it is removed twice.
        /// </summary>
        internal void Listen(UnityEngine.Object listener, Action callback, bool toggle)
        {
            if (toggle)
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
            => _onChangeCallBack?.Invoke();

        /// <summary>
        /// Walks the list obtained from `ReceiverDatas.Pool`, which is disposed when the using
        /// block ends. Receivers that implement `IOrthographicVolumesCallback` are asked to refresh
        /// their volumes; all other receivers are skipped.
        /// </summary>
        internal void CallUpdateVolumes()
        {
            using (ReceiverDatas.Pool(out var pooledList))
            {
				foreach (var data in pooledList)
				{
                    if (data.Receiver is IOrthographicVolumesCallback callback)
                    {
                        callback.UpdateVolumes();
                    }
                }
            }
        }

        /// <summary>
        /// An object that already has an id gets it back. Otherwise the range is scanned upward for
        /// the first value not yet used; for example, range (1,4) with {1,2,4} in use returns 3.
        /// `ContainsValue` is itself a linear search, so the cost grows with range size times id
        /// count.
        /// </summary>
        int GetUnusedId(UnityEngine.Object obj)
        {
            var ids = Ids;

            if (ids.TryGetValue(obj, out int id))
            {
                return id;
            }

            for (int i = _idRange.x; i <= _idRange.y; i++)
            {
                if (ids.ContainsValue(i) == false)
                {
                    return i;
                }
            }

            Debug.LogError($"Can't create a new ID because all Ids are attribuated. [id.Count = {ids.Count}]", this);
            return 0;
        }

        /// <summary>
        /// Returns the first entry whose id matches, or false with null data.
        /// </summary>
        bool TryGetData(int id, out PoolableReceiverData data)
        {
            foreach (var d in ReceiverDatas)
            {
                if (d.Id == id)
                {
                    data = d;
                    return true;
                }
            }

            data = null;
            return false;
        }
    }
}
