/*
 * Tests FogPostEffect and OrthographicShadowSpriteOffset on objects built through SceneLoader. The
 * fog test reads Graphics.blits, which records each blit's source, destination, material and pass,
 * after one engine frame. The sprite test sets a property block, lets the offset component rewrite
 * it, and checks what is kept while enabled and what is restored once it is disabled.
 */
using Example;
using UnityEngine;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests;

/// <summary>The fog pass and the sprite shadow offset.</summary>
public class PostEffectTests : EngineTest
{
    [Fact]
    public void WhenItsCameraRendersTheFogBlitsTheImageThroughItsMaterial()
    {
        var go = Build("Camera");
        var cam = Add<Camera>(go);
        // A fixed target texture lets the test compare the blit's source size and its destination.
        cam.targetTexture = new RenderTexture(320, 180, 0);
        var fog = DemoScene.Mat("Fog");
        fog.SetFloat("_density", 0.5f);
        Add<FogPostEffect>(go, ("_fogMaterial", fog));
        Activate(go);
        Frames(1);

        // One frame with one fog camera gives exactly one blit, from a 320 by 180 source into the
        // camera's target.
        var blit = Assert.Single(Graphics.blits);
        Assert.Equal((320, 180, cam.targetTexture), (blit.Source.width, blit.Source.height, blit.Destination));
        Assert.Equal(("Fog", 0.5f), (blit.Material.name, blit.Material.GetFloat("_density")));

        // With no material the image is copied without fog.
        Set(go.GetComponent<FogPostEffect>(), ("_fogMaterial", null));
        // After the material is set to null, the next frame still blits into the target, with no
        // material and no exception.
        Frames(1);
        Assert.Equal((cam.targetTexture, null), (Graphics.blits[^1].Destination, Graphics.blits[^1].Material));
        Assert.Empty(LogsOf(LogType.Exception));
    }

    [Theory]
    [InlineData(1f)]
    [InlineData(0f)]
    public void TheSpriteOffsetKeepsTheSpriteTexturesAndIsUndoneOnDisable(float externalAlpha)
    {
        var go = Build("Sprite");
        var renderer = Add<SpriteRenderer>(go);
        Texture main = new Texture2D(16, 16), alpha = new Texture2D(16, 16);
        var block = new MaterialPropertyBlock();
        block.SetTexture("_MainTex", main);
        block.SetFloat("_EnableExternalAlpha", externalAlpha);
        block.SetTexture("_AlphaTex", alpha);
        block.SetFloat("_Other", 7f);
        renderer.SetPropertyBlock(block);
        var offset = Add<OrthographicShadowSpriteOffset>(go, ("_offsetValue", new Vector2(0.25f, -0.5f)));
        Activate(go);

        renderer.GetPropertyBlock(block);
        Assert.Equal(new Vector4(0.25f, -0.5f, 0, 0), block.GetVector("_additionalOffset"));
        // While enabled, the block keeps the main texture and the external alpha value, keeps the
        // alpha texture only when external alpha is above zero, and loses other properties, so
        // _Other reads 0.
        Assert.Equal((main, externalAlpha, externalAlpha > 0 ? alpha : null, 0f),
            (block.GetTexture("_MainTex"), block.GetFloat("_EnableExternalAlpha"), block.GetTexture("_AlphaTex"), block.GetFloat("_Other")));

        // Disabling puts back the original block: the offset returns to zero and _Other and the
        // alpha texture come back.
        offset.enabled = false;
        renderer.GetPropertyBlock(block);
        Assert.Equal((Vector4.zero, 7f, alpha), (block.GetVector("_additionalOffset"), block.GetFloat("_Other"), block.GetTexture("_AlphaTex")));
    }
}
