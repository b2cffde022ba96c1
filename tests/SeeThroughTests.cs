/*
 * Tests the character see-through effect of the demo scene's visibility data, driven either by a
 * CharacterSeeThroughTest component or by direct RevealSeeTroughCells calls. A probe on the main
 * camera records the keyword, the size-up value and the see-through texture at each render,
 * because these are cleared again after the camera draws. The tests step EngineLoop frames to
 * check the reveal timer, the frame delay before the keyword turns on, the size-up growth and
 * restart, the shader arrays, and the temporary render textures in use.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests
{
    /// <summary>What the scene's shaders would see while the camera draws: read after the camera's own OnPreRender.</summary>
    internal sealed class SeeThroughProbe : MonoBehaviour
    {
        /// <summary>
        /// One entry per render of the main camera, in order.
        /// </summary>
        public readonly List<(bool keyword, float sizeUp, Texture texture)> Seen = new List<(bool, float, Texture)>();

        private void OnPreRender() => Seen.Add((Shader.IsKeywordEnabled("ENABLE_SEE_THROUGH"),
            Shader.GetGlobalFloat(Shader.PropertyToID("_seeThroughSieUp")), Shader.GetGlobalTexture(CharacterVisibilityData.SeeThroughTextureID)));
    }

    public class SeeThroughTests : EngineTest
    {
        private static readonly Vector3 A = new Vector3(1, 2, 0);
        private DemoScene _scene;
        private SeeThroughProbe _probe;

        private void Load()
        {
            // Loads the assets and the main camera, so frames render and the probe records.
            _scene = DemoScene.Load();
            _probe = _scene.MainCamera.gameObject.AddComponent<SeeThroughProbe>();
        }

        /// <summary>
        /// The values seen at the most recent render.
        /// </summary>
        private (bool keyword, float sizeUp, Texture texture) Last => _probe.Seen[^1];

        [Fact]
        public void SeeThroughTestRevealsThenDisablesEveryThreeSecondsOfEngineTime()
        {
            Load();
            var tester = Add<CharacterSeeThroughTest>(Build("See-through test"));
            tester.data = _scene.Visibility;
            tester.charsToReveal = new[] { A };
            tester.cellsToReveal = new[] { new Vector3(3, 4, 1), new Vector3(5, 6, 1) };
            Activate(tester.gameObject);

            // Six frames of 0.5 s give 3 s with nothing revealed yet, so no cell pass has run.
            for (var i = 0; i < 6; i++) EngineLoop.Frame(0.5f);
            Assert.DoesNotContain(Graphics.blits, b => b.Material?.name == "SeeThroughCell");
            for (var i = 0; i < 3; i++) EngineLoop.Frame(0.5f); // revealed at 3.5 s, keyword after the delay of 2

            Assert.True(Last.keyword);
            Assert.Equal("see through target", Last.texture.name);
            Assert.Equal(Color.cyan, Shader.GetGlobalColor(Shader.PropertyToID("_seeThroughOutlineColor")));
            var cell = Graphics.blits.Last(b => b.Material?.name == "SeeThroughCell" && b.Pass == 0).Material;
            // The character array has 10 slots and the cells array 40; each point fills x, y and
            // z, leaves w at 0, and unused slots stay zero.
            Assert.Equal(new[] { new Vector4(1, 2, 0, 0) }.Concat(Enumerable.Repeat(Vector4.zero, 9)), cell.GetVectorArray(CharacterVisibilityData.CharactersCoordinatesID));
            Assert.Equal(new[] { new Vector4(3, 4, 1, 0), new Vector4(5, 6, 1, 0) }.Concat(Enumerable.Repeat(Vector4.zero, 38)), cell.GetVectorArray(CharacterVisibilityData.CellsCoordinatesID));
            // Character and cell counts are 1 and 2, and the zoom value is 1.
            Assert.Equal((1f, 2f, 1f), (cell.GetFloat(CharacterVisibilityData.CharactersCoordinatesQtyID), cell.GetFloat(CharacterVisibilityData.CellsCoordinatesQtyID), cell.GetFloat(CharacterVisibilityData.ZoomValueID)));
            var outline = Graphics.blits.Last(b => b.Material?.name == "Outline");
            Assert.Equal(("Character Outline target", 1f), (outline.Source.name, outline.Material.GetFloat(CharacterVisibilityData.ZoomValueID)));
            // PostRender clears the keyword and the texture once the camera has drawn.
            Assert.False(Shader.IsKeywordEnabled("ENABLE_SEE_THROUGH"));
            Assert.Null(Shader.GetGlobalTexture(CharacterVisibilityData.SeeThroughTextureID));

            for (var i = 0; i < 4; i++) EngineLoop.Frame(0.5f); // disabled at 6.5 s
            Assert.False(Last.keyword);
            Assert.Null(Last.texture);
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Theory]
        [InlineData(0.05f, 1, false)] // a small move keeps the size-up going
        [InlineData(0.2f, 1, true)]   // a move over 0.1 restarts it
        [InlineData(0f, 2, true)]     // a new character restarts it
        public void SizeUpRestartsAtFiveHundredthsWhenACharacterChangesOrMovesOverATenth(float move, int count, bool restarts)
        {
            Load();
            _scene.Visibility.RevealSeeTroughCells(new[] { A });
            Frames(1);
            Assert.Equal(0.05f, Last.sizeUp);
            Frames(2); // grows by deltaTime * speed (3) each frame
            Assert.Equal(0.05f + 2 * 3f / 60f, Last.sizeUp, 5);

            var moved = A + new Vector3(move, 0, 0);
            // Cells go along with the new call; with a count of 2, a second character at (4, 4, 0)
            // is added.
            _scene.Visibility.RevealSeeTroughCells(count == 1 ? new[] { moved } : new[] { moved, new Vector3(4, 4, 0) }, new[] { Vector3.one });
            Frames(1);
            // The frame after a reveal call shows the size-up without growth: it stays at 0.15 or
            // resets to 0.05, then grows 0.05 a frame.
            Assert.Equal(restarts ? 0.05f : 0.15f, Last.sizeUp, 5);
            Frames(1);
            Assert.Equal(restarts ? 0.1f : 0.2f, Last.sizeUp, 5);
        }

        [Fact]
        public void KeywordWaitsTheFrameDelayAndEmptyInputDisablesAndRestartsTheDelay()
        {
            Load();
            Frames(1);
            // Baseline taken after one frame, so the camera's own temporaries are already counted.
            var temporaries = RenderTexture.temporaryCount;
            _scene.Visibility.RevealSeeTroughCells(null, new[] { Vector3.one }); // cells alone are enough
            Frames(4);
            // The keyword is off for two frames and on from the third, which is the delay of 2.
            Assert.Equal(new[] { false, false, true, true }, _probe.Seen.TakeLast(4).Select(s => s.keyword));
            Assert.Equal(temporaries + 1, RenderTexture.temporaryCount); // target A kept, B given back after each update
            var other = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.DefaultHDR); // other rendering takes the free B
            Graphics.blits.Clear();
            Frames(1);
            // The effect must not draw into the temporary now held by other code; it takes a fresh
            // one.
            Assert.DoesNotContain(Graphics.blits, b => b.Destination == other);
            RenderTexture.ReleaseTemporary(other);

            // Empty arrays turn the effect off: no keyword, no texture, no cell pass, and every
            // temporary is given back.
            _scene.Visibility.RevealSeeTroughCells(new Vector3[0], new Vector3[0]);
            Graphics.blits.Clear();
            Frames(2);
            Assert.All(_probe.Seen.TakeLast(2), s => Assert.False(s.keyword));
            Assert.Null(Last.texture);
            Assert.DoesNotContain(Graphics.blits, b => b.Material?.name == "SeeThroughCell");
            Assert.Equal(temporaries, RenderTexture.temporaryCount);

            _scene.Visibility.RevealSeeTroughCells(new[] { A });
            Frames(3);
            // A new reveal starts the two-frame delay again before the keyword comes on.
            Assert.Equal(new[] { false, false, true }, _probe.Seen.TakeLast(3).Select(s => s.keyword));
        }
    }
}
