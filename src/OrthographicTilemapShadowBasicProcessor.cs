/*
 * Applies each tilemap receiver's volume texture to the shadow targets by blitting ShadowTarget
 * through a material chosen by receiver type. Simplified receivers need a depth snapshot and two
 * passes.
 */
using UnityEngine;

namespace Rentetor.Rendering
{
    public class OrthographicTilemapShadowBasicProcessor : OrthographicTilemapShadowProcessor
    {
        public Material ReceiverFloorMaterial { get; set; }
        public Material ReceiverNormalWithSimpleMaterial { get; set; }
        public Material ReceiverSimpleShadeMaterial { get; set; }
        public Material ReceiverMaterial { get; set; }
        public override void Execute()
        {
            // Entries whose data has no texture are skipped.
            foreach (var entry in TilemapShadowReceiverDatas)
            {
                var receiver = entry.Value;
                var texture = receiver.texture;
                if (texture.IsNull()) continue;
                
                switch (receiver.type)
                {
                    case EShadowReceiverType.floor:
                        BlitShadowLayer(ReceiverFloorMaterial, ShadowTargetBis, texture, entry);
                        break;
                    
                    case EShadowReceiverType.simplified:
                        
                        // Snapshots ShadowTargetBis into TemporaryDepth before this entry's blit
                        // overwrites it, so the normal-with-simple material can read the earlier
                        // depth. The simple-shade pass writes to its own target first.
                        Graphics.Blit(ShadowTargetBis, TemporaryDepth);
                        ReceiverNormalWithSimpleMaterial?.SetTexture(OrthographicShadowFactory.SpriteDepthTemporaryID, TemporaryDepth);
                        BlitShadowLayer(ReceiverSimpleShadeMaterial, ShadowTargetBisSpecialShadow, texture, entry);
                        BlitShadowLayer(ReceiverNormalWithSimpleMaterial, ShadowTargetBis, texture, entry);
                        break;
                    
                    default:
                        BlitShadowLayer(ReceiverMaterial, ShadowTargetBis, texture, entry);
                        break;
                }
            }
        }

        /// <summary>
        /// Skips a null material. The map key becomes the shader id by dividing by 128, so key 5
        /// gives 0.0390625, and the texture width is passed as the volume count.
        /// </summary>
        private void BlitShadowLayer(
            Material currentMaterial, 
            RenderTexture targetRT, 
            Texture2D texture, 
            System.Collections.Generic.KeyValuePair<int, OrthographicShadowProcessor.SShadowReceiverData> entry)
        {
            if (currentMaterial.IsNull()) return;
            
            currentMaterial.SetTexture(OrthographicShadowFactory.PositionID, texture);
            float id = entry.Key / 128f;
            currentMaterial.SetFloat(OrthographicShadowFactory.IdID, id);
            currentMaterial.SetFloat(OrthographicShadowFactory.QuantityID, texture.width);

            Graphics.Blit(ShadowTarget, targetRT, currentMaterial, 0);

        }
    }
}
