/*
 * Serializable shadow settings that hold receiver and caster volumes in cell-local space.
 * FillVolumes places these volumes for one cell, applying the cell's flips before offsetting by
 * its position.
 */
using System.Collections.Generic;
using Rentetor.Tools.Extensions;
using UnityEngine;

namespace Rentetor.Rendering
{
    [System.Serializable]
    public class ShadowConfig
    {
        [SerializeField]
        protected bool _receiveShadow = true;
        [SerializeField]
        protected bool _simpleShadeReceiverShadow;
        
        [SerializeField]
        protected bool _castShadow;
        
        [SerializeField]
        protected List<SOrthographicShadowVolume> _receiverVolumes = new List<SOrthographicShadowVolume>();
        [SerializeField]
        protected List<SOrthographicShadowVolume> _casterVolumes = new List<SOrthographicShadowVolume>();

        /// <summary>
        /// True only when both the editor hook for that volume type and the matching flag allow it.
        /// </summary>
        private bool ShowReceiverVolumes => EditorShowVolumes(EShadowVolumeType.Receiver) && _receiveShadow;
        private bool ShowCasterVolumes => EditorShowVolumes(EShadowVolumeType.Caster) && _castShadow;
        public bool ReceiveShadow
        {
            get => _receiveShadow;
            set => _receiveShadow = value;
        }
        public bool CastShadow
        {
            get => _castShadow;
            set => _castShadow = value;
        }

        /// <summary>
        /// Volumes are structs, so each modified copy must be written back into the list.
        /// </summary>
        public void UpdateShadowVolumes()
        {
            for (int i = 0; i< _receiverVolumes.Count; ++i)
            {
                var volume = _receiverVolumes[i];
                volume.SimpleShade = ReceiveSimplifiedShadows;
                _receiverVolumes[i] = volume;
            }
        }
        public bool ReceiveSimplifiedShadows => _simpleShadeReceiverShadow;

        public ShadowConfig() { }
        /// <summary>
        /// Copies the flags and brings both volume lists in line with the source's lists.
        /// </summary>
        public ShadowConfig(ShadowConfig config) : this()
        {
            _simpleShadeReceiverShadow = config._simpleShadeReceiverShadow;
            _receiveShadow = config.ReceiveShadow;
            _castShadow = config.CastShadow;
            _receiverVolumes.Synchronize(config._receiverVolumes);
            _casterVolumes.Synchronize(config._casterVolumes);

        }
        internal virtual bool EditorShowVolumes() => true;
        /// <summary>
        /// The typed overload defers to the untyped one, so a subclass can override either.
        /// </summary>
        internal virtual bool EditorShowVolumes(EShadowVolumeType type) => EditorShowVolumes();

        /// <summary>
        /// Each config volume is copied, flipped according to the cell's flags, offset by the cell
        /// position and appended. For example, an unflipped volume at (0.5,0,0,0) in cell (3,2,0)
        /// lands at (3.5,2,0,0). The output list is only appended to, never cleared.
        /// </summary>
        protected void FillVolumes(SCellPosition cell, List<SOrthographicShadowVolume> configVolumes, List<SOrthographicShadowVolume> volumes)
        {
            var cellPos = cell.cell4;
            var flipX = cell.flipX;
            var flipY = cell.flipY;
            foreach(var basic in configVolumes)
            {
                var volume = basic;
                if (flipX) volume.FlipX();
                if (flipY) volume.FlipY();
                volume.Position = volume.Position + cellPos;
                volumes.Add(volume);
            }
        }
        
    }
}
