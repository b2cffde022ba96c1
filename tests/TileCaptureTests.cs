/*
 * Tests OrthographicTileCapture on a hierarchy built in the constructor: a Preview tilemap, a Room
 * tilemap with its renderer and tilemap shadow, and a root for prefab instances, with a disabled
 * camera that renders into a 256 by 128 texture. Capture renders the camera once per debug view
 * into temporaries of the camera's size and then restores the camera and the keywords. SetTile and
 * SetPrefab switch between a tile at one cell and a single prefab instance under the root.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Rentetor.MetalSlug.LevelBuilding;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests;

/// <summary>OrthographicTileCapture on a preview object with "Preview" and "Room" tilemaps and a prefab root.</summary>
public class TileCaptureTests : EngineTest
{
    /// <summary>
    /// Its assets give the factory and the Wall and Floor tiles.
    /// </summary>
    private readonly DemoScene _scene = new DemoScene();
    private readonly OrthographicTileCapture _capture;
    private readonly Tilemap _preview;
    private readonly Transform _root;
    private readonly Vector3Int _cell = new Vector3Int(2, 1, 0);
    private readonly Camera _camera;
    private static readonly string[] Views = { "DEBUGSHOWCASTERS", "DEBUGSHOWRECEIVERS", "DEBUGPERFORMANCE" };

    /// <summary>Notes the target texture and the debug views on at each render of its camera.</summary>
    private sealed class RenderLog : MonoBehaviour
    {
        internal readonly List<(string target, string[] views)> Renders = new List<(string, string[])>();

        /// <summary>
        /// Records the target texture name and the debug keywords on at each render, in Views
        /// order.
        /// </summary>
        private void OnPreRender() => Renders.Add((GetComponent<Camera>().targetTexture.name, Views.Where(Shader.IsKeywordEnabled).ToArray()));
    }

    public TileCaptureTests()
    {
        _scene.LoadAssets();
        var cam = _camera = Add<Camera>(Activate(Build("Capture camera")));
        // Disabled so the camera renders only when Capture asks it to.
        cam.enabled = false;
        cam.targetTexture = new RenderTexture(256, 128, 0) { name = "preview" };
        var go = Build("Capture");
        _preview = Add<Tilemap>(Activate(Build("Preview", go.transform)));
        Add<RoomTilemap>(_preview.gameObject);
        var room = Activate(Build("Room", go.transform));
        Add<Tilemap>(room);
        Add<RoomTilemap>(room);
        Add<TilemapRenderer>(room);
        Add<OrthographicTilemapShadow>(room);
        _root = Activate(Build("Root", go.transform)).transform;
        _capture = Add<OrthographicTileCapture>(go, ("_targetCamera", cam), ("_factory", _scene.Factory), ("_root", _root), ("_tileCell", _cell));

        Activate(go);
        // The first activation leaves the capture object inactive, which the test checks before
        // activating it again.
        Assert.False(go.activeSelf);
        Activate(go);
    }

    [Fact]
    public void SetTileShowsTheTileAndCaptureRendersEachViewIntoItsTemporaryOfTheCameraSize()
    {
        _capture.SetTile(_scene.Wall);
        Assert.Same(_scene.Wall, _preview.GetTile(_cell));

        var log = Add<RenderLog>(_camera.gameObject);
        var before = RenderTexture.temporaryCount;
        var filled = new List<RenderTexture>();
        // Capture fills the list with four separate temporaries named as below, two of them with a
        // leading space, and does not release them.
        _capture.Capture(filled);
        Assert.Equal(new[] { "capture Base", " capture casters", "capture Receiver", " capture performances" }, filled.Select(t => t.name));
        Assert.All(filled, t => Assert.Equal((256, 128), (t.width, t.height)));
        Assert.Equal((4, before + 4), (filled.Distinct().Count(), RenderTexture.temporaryCount));
        Assert.Equal(filled.Select(t => t.name), log.Renders.Select(r => r.target));
        // The base render has no debug view on; each later render has exactly one, in the order
        // casters, receivers, performance.
        Assert.Equal(new[] { "", Views[0], Views[1], Views[2] }, log.Renders.Select(r => string.Concat(r.views)));
        // Afterwards the camera targets its own texture again and no debug view is left on.
        Assert.Equal(("preview", 0), (_camera.targetTexture.name, Views.Count(Shader.IsKeywordEnabled)));
    }

    [Fact]
    public void SetPrefabReplacesTheTileAndReusesTheInstanceOfTheSamePrefab()
    {
        var crate = Add<SpriteRenderer>(new GameObject("Crate"));
        _capture.SetTile(_scene.Wall);

        // A prefab clears the tile and is instantiated under the root, flagged DontSave.
        var instance = _capture.SetPrefab(crate);
        Assert.Null(_preview.GetTile(_cell));
        Assert.Equal((_root, "Crate(Clone)", HideFlags.DontSave), (instance.transform.parent, instance.name, instance.gameObject.hideFlags));
        // The same prefab again returns the existing instance.
        Assert.Same(instance, _capture.SetPrefab(crate));

        // A different prefab destroys the previous instance, so the root keeps a single child.
        var other = _capture.SetPrefab(Add<SpriteRenderer>(new GameObject("Barrel")));
        Assert.True(instance == null);
        Assert.Same(other.transform, Assert.Single(_root.Cast<Transform>()));

        // Setting a tile destroys the prefab instance and puts the tile back at the cell.
        _capture.SetTile(_scene.Floor);
        Assert.True(other == null && _root.childCount == 0);
        Assert.Same(_scene.Floor, _preview.GetTile(_cell));
    }

    [Fact]
    public void ToggleTilemapFlipsTheNamedTilemapsRendererAndItsShadow()
    {
        // Child 1 is the Room object, built after Preview and before Root.
        var room = _capture.transform.GetChild(1);
        var renderer = room.GetComponent<TilemapRenderer>();
        var shadow = room.GetComponent<OrthographicTilemapShadow>();

        // Toggling by name flips both the tilemap renderer and its shadow component.
        _capture.ToggleTilemap("Room");
        Assert.False(renderer.enabled || shadow.enabled);
        _capture.ToggleTilemap("Room");
        Assert.True(renderer.enabled && shadow.enabled);
        Assert.Empty(LogsOf(LogType.Exception));
    }
}
