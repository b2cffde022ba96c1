/*
 * Tests drive ElevationFocusProcessor on the demo's main camera through the scene's elevation
 * calls. SetComplexDisplayElevation passes volumes and cells that fade in over the given duration,
 * and DisableDisplayElevation fades them out. The processor's private _elevationInstance material
 * exposes opacity, zoom and mask blend, while the recorded Graphics.blits show which passes ran
 * and what data they received. Setting a new state while one is shown blends between two masks,
 * "focus Mask" and "focus Mask Bis". The tests also count temporary render textures to check they
 * are returned.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Rentetor.MetalSlug.LevelBuilding;
using Rentetor.Tools.Tilemaps;
using UnityEngine;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests
{
    public class ElevationFocusTests : EngineTest
    {
        private DemoScene _scene;
        private ElevationFocusProcessor _processor;

        /// <summary>
        /// The processor's private material instance, where opacity, zoom and mask blend are read.
        /// </summary>
        private Material Instance => Get<Material>(_processor, "_elevationInstance");

        private void Load()
        {
            _scene = DemoScene.Load();
            _processor = _scene.MainCamera.GetComponent<ElevationFocusProcessor>();
            Frames(1);
        }

        /// <summary>
        /// Cells (i, 1, z) for i from 0. The z value marks which state a mask was drawn from.
        /// </summary>
        private static List<Vector4> Cells(int count, float z = 0) => Enumerable.Range(0, count).Select(i => new Vector4(i, 1, z, 0)).ToList();

        /// <summary>
        /// Unit cubes at (i, 0, 0), so an entry's x gives its index after clamping.
        /// </summary>
        private static List<SOrthographicShadowVolume> Volumes(int count) => Enumerable.Range(0, count).Select(i => DemoScene.Volume(new Vector3(i, 0, 0), Vector3.one)).ToList();

        [Fact]
        public void FocusFadesInOnTheTileVolumesAndCellsThenFadesOutAndReleasesItsTargets()
        {
            Load();
            var wall = _scene.Room.Tilemap.EnumerateTilePositions().First();
            var volumes = new List<SOrthographicShadowVolume>();
            // The first wall tile yields the volume at the origin with size (1, 0.5, 2). The
            // Soldier boss entry adds (-0.25, -0.25, 0) with size (0.5, 0.5, 1.5).
            _scene.Elevation.FillVolumes(_scene.Room, wall, volumes);
            var boss = Asset<BossSheet>("Boss", ("_animationPrefix", "Soldier"));
            _scene.Elevation.FillVolumes(boss, Asset<BossModuleSheet>("Module"), new SCellPosition(), volumes);
            Assert.Equal(new[] { (Vector3.zero, new Vector3(1, 0.5f, 2)), (new Vector3(-0.25f, -0.25f, 0), new Vector3(0.5f, 0.5f, 1.5f)) },
                volumes.Select(v => ((Vector3)v.Position, (Vector3)v.Size)));
            var temporaries = RenderTexture.temporaryCount;

            _scene.Elevation.SetComplexDisplayElevation(volumes, Cells(1), 0.25f);
            EngineLoop.Frame(0.02f);

            // 0.02 s is 0.08 of the 0.25 s fade, yet opacity reads 0.011294, so the fade is not
            // linear in time.
            Assert.Equal(0.011294f, Instance.GetFloat(ElevationFocusData._opacityID), 5);
            Assert.Equal(new[] { 5, 6, 1, 2 }, Graphics.blits.Where(b => b.Material?.name == "ElevationFocus").Select(b => b.Pass).TakeLast(4));
            // The pass 5 blit's material carries the cell and volume arrays and counts, so it is
            // the one inspected.
            var mask = Graphics.blits.Last(b => b.Material?.name == "ElevationFocus" && b.Pass == 5).Material;
            Assert.Equal((1f, 2f), (mask.GetFloat(ElevationFocusData._cellsCoordinatesQtyID), mask.GetFloat(ElevationFocusData._volumesCoordinatesQtyID)));
            Assert.Equal(new Vector4(0, 1, 0, 0), mask.GetVectorArray(ElevationFocusData._cellsCoordinatesID)[0]);
            Assert.Equal(new Vector4(-0.25f, -0.25f, 0, 0), mask.GetVectorArray(ElevationFocusData._volumesCoordinatesID)[1]);
            Assert.Equal(new Vector4(1, 0.5f, 2, 0), mask.GetVectorArray(ElevationFocusData._volumesSizesID)[0]);
            // Zoom value 1; the state is taken at once while hidden, so no blend.
            Assert.Equal((1f, 0f), (Instance.GetFloat(ElevationFocusData._zoomValueID), Instance.GetFloat(ElevationFocusData._masksBlendID)));
            Assert.Equal(temporaries + 3, RenderTexture.temporaryCount); // frame, mask and its cache

            // Sixty frames of 0.02 s far exceed the 0.25 s fade, so opacity reaches 1.
            for (var i = 0; i < 60; i++) EngineLoop.Frame(0.02f);
            Assert.Equal(1f, Instance.GetFloat(ElevationFocusData._opacityID));
            _scene.Elevation.DisableDisplayElevation(0.25f);
            Graphics.blits.Clear();
            EngineLoop.Frame(0.02f);
            // The fade-out keeps drawing the shown cell while the opacity falls.
            Assert.InRange(Instance.GetFloat(ElevationFocusData._opacityID), 0.5f, 0.999f);
            // The pass 5 or 7 blits, which carry cell data, still report one cell during the
            // fade-out.
            Assert.All(Graphics.blits.Where(b => b.Pass is 5 or 7), b => Assert.Equal(1f, b.Material.GetFloat(ElevationFocusData._cellsCoordinatesQtyID)));
            for (var i = 0; i < 60; i++) EngineLoop.Frame(0.02f);
            Assert.Equal(0f, Instance.GetFloat(ElevationFocusData._opacityID));
            // After the fade-out, every temporary target taken for the focus is released.
            Assert.Equal(temporaries, RenderTexture.temporaryCount);

            // Destroyed while shown, it gives its targets back.
            _scene.Elevation.SetComplexDisplayElevation(volumes, Cells(1), 0.25f);
            EngineLoop.Frame(0.02f);
            Object.Destroy(_processor);
            Assert.Equal(temporaries, RenderTexture.temporaryCount);
            Assert.Empty(LogsOf(LogType.Exception).Concat(LogsOf(LogType.Error)));
        }

        /// <summary>The z of the first cell drawn this frame into the new state's mask and the previous one's.</summary>
        private static (float target, float previous) MasksDrawn()
        {
            // For each mask, this takes the z of the first cell in the last pass 6 blit into that
            // mask, or -1 if nothing was drawn into it.
            float Drawn(string mask) => Graphics.blits.Where(b => b.Pass == 6 && b.Destination.name == mask)
                .Select(b => b.Material.GetVectorArray(ElevationFocusData._cellsCoordinatesID)[0].z).DefaultIfEmpty(-1).Last();
            return (Drawn("focus Mask"), Drawn("focus Mask Bis"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NewStateSetPastHalfBlendMakesTheCurrentOneThePrevious(bool pastHalf)
        {
            Load();
            // State A has cell z = 10 and is shown fully before state B, with z = 20, is set.
            _scene.Elevation.SetComplexDisplayElevation(Volumes(0), Cells(1, 10), 0.25f);
            for (var i = 0; i < 60; i++) EngineLoop.Frame(0.02f);
            _scene.Elevation.SetComplexDisplayElevation(Volumes(0), Cells(1, 20), 0.25f);
            Graphics.blits.Clear();
            EngineLoop.Frame(0.02f);
            Assert.Equal((20f, 10f), MasksDrawn());
            // The still camera's cached mask is redrawn for the new state.
            Assert.Equal(5, Graphics.blits.First(b => b.Pass is 5 or 7).Pass);
            while (pastHalf && Instance.GetFloat(ElevationFocusData._masksBlendID) > 0.5f) EngineLoop.Frame(0.02f);
            // masksBlend falls as the blend proceeds, so this value is the blend's progress.
            var blend = 1 - Instance.GetFloat(ElevationFocusData._masksBlendID);

            _scene.Elevation.SetComplexDisplayElevation(Volumes(0), Cells(1, 30), 0.25f);
            // Past half, B becomes the previous mask and the progress is mirrored to 1 - blend.
            // Otherwise A stays the previous mask and the progress is kept.
            Assert.Equal(pastHalf ? 1 - blend : blend, Get<float>(_processor, "_blendCurrent"), 5);
            Graphics.blits.Clear();
            EngineLoop.Frame(0.02f);
            Assert.Equal((30f, pastHalf ? 20f : 10f), MasksDrawn());
        }

        [Theory]
        [InlineData(512, 64, 0)]
        [InlineData(600, 70, 2)]
        public void CellsAndVolumesAreClampedTo512And64WithAnError(int cells, int volumes, int errors)
        {
            Load();
            // Cells come from Cells and volumes are unit cubes, so the last kept entries are (511,
            // 1, 0, 0) and (63, 0, 0, 0).
            _scene.Elevation.SetComplexDisplayElevation(Volumes(volumes), Cells(cells), 0.25f);
            EngineLoop.Frame(0.02f);

            var mask = Graphics.blits.Last(b => b.Material?.name == "ElevationFocus" && b.Pass == 5).Material;
            Assert.Equal(512f, mask.GetFloat(ElevationFocusData._cellsCoordinatesQtyID));
            var cellArray = mask.GetVectorArray(ElevationFocusData._cellsCoordinatesID);
            Assert.Equal((512, new Vector4(511, 1, 0, 0)), (cellArray.Length, cellArray[511]));
            Assert.Equal(64f, mask.GetFloat(ElevationFocusData._volumesCoordinatesQtyID));
            var volumeArray = mask.GetVectorArray(ElevationFocusData._volumesCoordinatesID);
            Assert.Equal((64, new Vector4(63, 0, 0, 0)), (volumeArray.Length, volumeArray[63]));
            // 600 cells and 70 volumes log two errors, one of them about cells. At exactly 512 and
            // 64 nothing is logged.
            Assert.Equal(errors, LogsOf(LogType.Error).Count());
            Assert.Equal(errors / 2, LogsOf(LogType.Error).Count(m => m.Contains("more than 512 cells")));
        }
    }
}
