/*
 * Base for the shadow processors. It holds the render targets and the receiver data keyed by id,
 * which a subclass's Execute reads and draws into.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.Rendering
{
    public abstract class OrthographicTilemapShadowProcessor
    {
        internal Dictionary<int, OrthographicShadowProcessor.SShadowReceiverData> TilemapShadowReceiverDatas { get; set; }
        public RenderTexture ShadowTarget { get; set; }
        public RenderTexture ShadowTargetBis { get; set; }
        public RenderTexture ShadowTargetBisSpecialShadow { get; set; }
        public RenderTexture TemporaryDepth { get; set; }

        public abstract void Execute();
    }
}
