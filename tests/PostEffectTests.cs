using Example;
using UnityEngine;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests
{
    /// <summary>The fog pass and the sprite shadow offset.</summary>
    public class PostEffectTests : EngineTest
    {
        [Fact]
        public void WhenItsCameraRendersTheFogBlitsTheImageThroughItsMaterial()
        {
            var go = Build("Camera");
            var cam = Add<Camera>(go);
            cam.targetTexture = new RenderTexture(320, 180, 0);
            var fog = DemoScene.Mat("Fog");
            fog.SetFloat("_density", 0.5f);
            Add<FogPostEffect>(go, ("_fogMaterial", fog));
            Activate(go);
            Frames(1);

            var blit = Assert.Single(Graphics.blits);
            Assert.Equal((320, 180), (blit.Source.width, blit.Source.height));
            Assert.Same(cam.targetTexture, blit.Destination);
            Assert.Equal("Fog", blit.Material.name);
            Assert.Equal(0.5f, blit.Material.GetFloat("_density"));
            Assert.Equal(0, RenderTexture.temporaryCount);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheSpriteOffsetKeepsTheSpriteTexturesAndIsUndoneOnDisable(bool externalAlpha)
        {
            var go = Build("Sprite");
            var renderer = Add<SpriteRenderer>(go);
            Texture main = new Texture2D(16, 16), alpha = new Texture2D(16, 16);
            var original = new MaterialPropertyBlock();
            original.SetTexture("_MainTex", main);
            original.SetFloat("_EnableExternalAlpha", externalAlpha ? 1f : 0f);
            original.SetTexture("_AlphaTex", alpha);
            original.SetFloat("_Other", 7f);
            renderer.SetPropertyBlock(original);
            var offset = Add<OrthographicShadowSpriteOffset>(go, ("_offsetValue", new Vector2(0.25f, -0.5f)));
            Activate(go);

            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Assert.Equal(new Vector4(0.25f, -0.5f, 0, 0), block.GetVector("_additionalOffset"));
            Assert.Same(main, block.GetTexture("_MainTex"));
            Assert.Equal(externalAlpha ? alpha : null, block.GetTexture("_AlphaTex"));
            Assert.Equal(externalAlpha ? 1f : 0f, block.GetFloat("_EnableExternalAlpha"));
            Assert.Equal(0f, block.GetFloat("_Other"));

            offset.enabled = false;
            renderer.GetPropertyBlock(block);
            Assert.Equal(Vector4.zero, block.GetVector("_additionalOffset"));
            Assert.Equal(7f, block.GetFloat("_Other"));
            Assert.Same(alpha, block.GetTexture("_AlphaTex"));
        }
    }
}
