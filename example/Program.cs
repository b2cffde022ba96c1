// The start: loads the demo scene and runs frames until the tilemap shadow queue is done, then prints
// what the scripts computed.
using System;
using Rentetor.Rendering;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            var scene = DemoScene.Load();
            EngineLoop.Frame(1f / 60f);
            var queue = OrthographicTilemapShadow.WaitForShadowProcessing();
            var frames = 1;
            while (frames < 100 && queue != null && queue.MoveNext())
            {
                EngineLoop.Frame(1f / 60f);
                frames++;
            }
            for (var i = 0; i < 3; i++) EngineLoop.Frame(1f / 60f);

            var tilemapMaterial = scene.TilemapRenderer.sharedMaterial;
            var depthMap = tilemapMaterial.GetTexture(OrthographicShadowFactory.DepthMapID);
            var casterMaterial = SceneLoader.Get<Material>(scene.ShadowProcessor, "_casterMaterial");
            Console.WriteLine($"Tilemap shadow queue done after {frames} frame(s).");
            Console.WriteLine($"Tilemap receiver id: {scene.TilemapShadow.TilemapID}, volumes: {tilemapMaterial.GetInt(OrthographicShadowFactory.QuantityID)}");
            Console.WriteLine($"Tilemap depth map: {(depthMap == null ? "none" : depthMap.width + "x" + depthMap.height)}");
            Console.WriteLine($"Shadow casters on the shadow processor's caster material: {casterMaterial.GetInt(OrthographicShadowFactory.QuantityID)}");
            Console.WriteLine($"Character _characterPosition: {scene.CharacterRenderer.sharedMaterial.GetVector("_characterPosition")}");
        }
    }
}
