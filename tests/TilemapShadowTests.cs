/*
 * Loads the demo scene, lets three frames pass for its queued Start and depth-map work, and then
 * checks what the tilemap writes to its shadow material: the id, the channel mask, the volume
 * count, the packed position texture, the bounds and the depth map's size.
 */
using Example;
using UnityEngine;
using Xunit;

namespace Rentetor.Rendering.Tests
{
    public class TilemapShadowTests : EngineTest
    {
        [Fact]
        public void StartRegistersTheTilesVolumesAndBuildsTheDepthMap()
        {
            var scene = DemoScene.Load();
            Frames(3);

            var material = scene.TilemapRenderer.sharedMaterial;
            var id = scene.TilemapShadow.TilemapID;
            Assert.Equal(id / 128f, material.GetFloat(OrthographicShadowFactory.IdID));
            Assert.Equal(8f, material.GetFloat(OrthographicShadowFactory.ChannelMaskID));
            Assert.Equal(4, material.GetInt(OrthographicShadowFactory.QuantityID));
            var data = (Texture2D)material.GetTexture(OrthographicShadowFactory.PositionID);
            // One column per volume: row 0 holds positions and row 1 holds sizes.
            Assert.Equal((4, 2), (data.width, data.height));
            // Columns in cell order: wall, flipped wall (x and y of the size swap), floor (default shadow), crate (an MsTile of its size).
            Assert.Equal(new Vector4(0, 0, 0, 0), Decode(data, 0, 0));
            Assert.Equal(new Vector4(0.5f, 0.25f, 1f, 0), Decode(data, 0, 1));
            Assert.Equal(new Vector4(1, 0, 0, 0), Decode(data, 1, 0));
            Assert.Equal(new Vector4(0.25f, 0.5f, 1f, 0), Decode(data, 1, 1));
            Assert.Equal(new Vector4(2, 0, 0, 0), Decode(data, 2, 0));
            Assert.Equal(new Vector4(0.5f, 0.5f, 0.125f, 0), Decode(data, 2, 1));
            Assert.Equal(new Vector4(3, 0, 0, 0), Decode(data, 3, 0));
            Assert.Equal(new Vector4(0.5f, 0.5f, 0.5f, 0), Decode(data, 3, 1));

            Assert.Equal(new Vector4(0, 0.5f, 4, 2.5f), material.GetVector(OrthographicShadowFactory.BoundsID));
            var depthMap = material.GetTexture(OrthographicShadowFactory.DepthMapID);
            // Bounds of 4 × 2 units at 36 pixels a unit, the rate given by orthographic size 5.
            Assert.Equal((144, 72), (depthMap.width, depthMap.height));
            Assert.Empty(LogsOf(LogType.Exception));
        }
    }
}
