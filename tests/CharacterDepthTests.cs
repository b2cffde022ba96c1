/*
 * Tests drive CharacterDepth through its public calls and then read the results back from the
 * character's materials, from the shared shadow receiver and caster, and from the boss depth
 * children. Each test builds one character with Character, which fills the renderer fields and
 * sets the serialized fields before Initialize. Received and Cast then read what the character
 * registered. The demo's character table supplies the volumes by animation prefix, and the
 * constructor adds a "Ghost" entry to it. Positions are read relative to the grid whose name
 * contains "Graph", so a wrong grid choice would shift every expected value.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Rentetor.MetalSlug.LevelBuilding;
using UnityEngine;
using Xunit;
using static Example.SceneLoader;
using static Rentetor.Rendering.OrthographicShadowFactory;
using CharacterAnimShadow = Rentetor.Rendering.OrthographicCharacterShadowTable.CharacterAnimShadow;

namespace Rentetor.Rendering.Tests
{
    /// <summary>Game code driving CharacterDepth (and its BossDepth children) in a scene of the demo's assets and a
    /// "Graph" grid without a tilemap, so the receiver and the caster hold only the character's volumes.</summary>
    public class CharacterDepthTests : EngineTest
    {
        /// <summary>
        /// Cached shader property id read back from all three materials. Its x and y hold the
        /// character's position relative to the chosen grid, and z holds the elevation argument of
        /// UpdatePosition.
        /// </summary>
        private static readonly int CharacterPosition = Shader.PropertyToID("_characterPosition");
        private readonly DemoScene _scene = new DemoScene();
        /// <summary>
        /// _sprite is the plain material that SetAlphad swaps in. It differs from _body, which
        /// Character passes to Initialize and which disabling restores.
        /// </summary>
        private readonly Material _sprite = DemoScene.Mat("Sprite"), _shadow = DemoScene.Mat("SpriteShadow"), _multiplier = DemoScene.Mat("ShadowMultiplier");
        private readonly Material _body = DemoScene.Mat("CharacterDepth");
        private readonly Grid _grid;
        /// <summary>
        /// Character overwrites these on each call, so Materials and the assertions always read the
        /// most recently built character.
        /// </summary>
        private SpriteRenderer[] _bodies;
        private SpriteRenderer _shadowRenderer, _multiplierRenderer;

        public CharacterDepthTests()
        {
            _scene.LoadAssets();
            // A first grid whose name lacks "Graph", offset so that using it would show.
            var decor = Build("Decor");
            decor.transform.position = new Vector3(10, 0, 0);
            Add<Grid>(Activate(decor));
            // Only this grid's name contains "Graph". It sits at the origin, so grid-relative
            // positions equal world positions until the disable test swaps it out.
            _grid = Add<Grid>(Activate(Build("Level Graph")));
            // The entry has _simpleShadeReceiverShadow set and is written into the table's private
            // dictionary, so UpdateAnimation with prefix "Ghost" finds it and registers as a
            // simplified receiver.
            var ghost = Set(DemoScene.Shadow<CharacterAnimShadow>("Ghost", true, false, DemoScene.Volume(Vector3.zero, new Vector3(1, 1, 2))), ("_simpleShadeReceiverShadow", true));
            Get<Dictionary<string, CharacterAnimShadow>>(_scene.CharacterTable, "_table")["Ghost"] = ghost;
        }

        /// <summary>A character as a prefab holds it: body renderers, a shadow and a shadow-multiplier renderer, then initialised.</summary>
        private CharacterDepth Character(int bodies, params (string, object)[] fields)
        {
            var go = Build("Soldier");
            _bodies = Enumerable.Range(0, bodies).Select(i => Renderer(go, "Body" + i, _body)).ToArray();
            _shadowRenderer = Renderer(go, "Shadow", _shadow);
            _multiplierRenderer = Renderer(go, "Multiplier", _multiplier);
            // The caller's extra fields are appended after these defaults, so a test can add
            // switches such as _isBoss or _interpolatePosition.
            var character = Add<CharacterDepth>(go, new (string, object)[] {
                ("_shadowFactory", _scene.Factory), ("_shadowReceiver", _scene.Receiver), ("_shadowCaster", _scene.Caster),
                ("_defaultSpriteMaterial", _sprite), ("_defaultShadowMaterial", _shadow), ("_defaultShadowMultiplierMaterial", _multiplier),
                ("_rendererList", _bodies.Cast<Renderer>().ToArray()), ("_shadowRenderer", _shadowRenderer), ("_shadowMultiplierRenderer", _multiplierRenderer),
                ("_useVolume", true), ("_receiveShadow", true), ("_castShadow", true) }.Concat(fields).ToArray());
            Activate(go);
            // Initialize runs only after activation, and _body is the material that later comes
            // back when the component is disabled or destroyed.
            character.Initialize(_body);
            return character;
        }

        private static SpriteRenderer Renderer(GameObject parent, string name, Material material)
        {
            var go = Build(name, parent.transform);
            var renderer = Add<SpriteRenderer>(go);
            renderer.sharedMaterial = material;
            go.SetActive(true);
            return renderer;
        }

        /// <summary>
        /// The order is body 0, shadow, multiplier, which the expected name and default arrays
        /// below follow.
        /// </summary>
        private Material[] Materials() => new[] { _bodies[0].sharedMaterial, _shadowRenderer.sharedMaterial, _multiplierRenderer.sharedMaterial };

        private List<SOrthographicShadowVolume> Received(out EShadowReceiverType type, out Object receiver)
        {
            var volumes = new List<SOrthographicShadowVolume>();
            // Single throws unless exactly one receiver id is registered, so every call also
            // asserts that count.
            _scene.Receiver.FillVolumes(_scene.Receiver.GetIds().Single(), volumes, out type, out receiver);
            return volumes;
        }

        private List<SOrthographicShadowVolume> Cast()
        {
            var volumes = new List<SOrthographicShadowVolume>();
            // The caster appends every registered volume, so an empty result means the character
            // casts nothing.
            _scene.Caster.FillShadowCasterData(volumes);
            return volumes;
        }

        [Fact]
        public void AnimatedAndMovedCharacterSetsItsMaterialsAndRegistersItsVolumes()
        {
            // A gameplay scale of (1, 1, 2) doubles only the z of positions and sizes, which makes
            // the scaling visible in the expected volume.
            Set(_scene.Factory, ("_gameplayScale", new Vector3(1, 1, 2)));
            var character = Character(1, ("_interpolatePosition", true));
            character.UpdateAnimation("Soldier", "Run");
            // With interpolation, position (3.25, 2.5) and elevation 1 give (2.75, 2, 1, 0): x and
            // y each lose 0.5.
            character.UpdatePosition(new Vector3(3.25f, 2.5f, 0), 1f, false);

            var materials = Materials();
            Assert.Equal(new[] { "CharacterDepth_Soldier_Instance", "SpriteShadow_Soldier_Instance", "ShadowMultiplier_Soldier_Instance" }, materials.Select(m => m.name));
            Assert.All(materials, m => Assert.Equal(new Vector4(2.75f, 2, 1, 0), m.GetVector(CharacterPosition)));
            // The table's "Soldier" volume at (-0.25, -0.25, 0) moved to the cell, then scaled by the gameplay scale.
            var volume = DemoScene.Volume(new Vector3(2.5f, 1.75f, 2), new Vector3(0.5f, 0.5f, 3));
            // Traced: (-0.25, -0.25, 0) + (2.75, 2, 1) = (2.5, 1.75, 1), scaled by (1, 1, 2) to
            // (2.5, 1.75, 2). The size (0.5, 0.5, 1.5) becomes (0.5, 0.5, 3).
            Assert.Equal(new[] { volume }, Received(out var type, out var receiver));
            Assert.Equal((EShadowReceiverType.normal, (Object)character), (type, receiver));
            Assert.Equal(new[] { volume }, Cast());
            var body = materials[0];
            Assert.Equal(_scene.Receiver.GetFloatId(_scene.Receiver.GetIds().Single()), body.GetFloat(IdID));
            Assert.Equal(8f, body.GetFloat(ChannelMaskID));
            Assert.Equal(1, body.GetInt(QuantityID));
            // The position texture holds the volume's position at texel (0, 0) and half its size
            // at (0, 1), for example (0.5, 0.5, 3) / 2 = (0.25, 0.25, 1.5).
            var data = (Texture2D)body.GetTexture(PositionID);
            Assert.Equal(new Vector4(2.5f, 1.75f, 2, 0), Decode(data, 0, 0));
            Assert.Equal(new Vector4(0.25f, 0.25f, 1.5f, 0), Decode(data, 0, 1));
            // Moving one unit in x moves the stored position from 2.5 to 3.5 while the texture
            // object stays the same.
            character.UpdatePosition(new Vector3(4.25f, 2.5f, 0), 1f, false);
            Assert.Same(data, body.GetTexture(PositionID)); // rebuilt in place
            Assert.Equal(new Vector4(3.5f, 1.75f, 2, 0), Decode(data, 0, 0));

            // Outline colour and FORCE_OUTLINE reach both the body and the shadow material. Sync,
            // moving and direction are checked on the body only.
            character.SetOutlineColor(Color.red);
            character.ForceOutline(true);
            character.SetSyncPreview(true);
            character.SetIsMoving(true);
            character.SetDirection(-1);
            Assert.Equal((Color.red, Color.red), (body.GetColor("_outlineColor"), materials[1].GetColor("_outlineColor")));
            Assert.True(body.IsKeywordEnabled("FORCE_OUTLINE") && materials[1].IsKeywordEnabled("FORCE_OUTLINE"));
            Assert.True(body.IsKeywordEnabled("ENABLE_SYNC") && body.IsKeywordEnabled("VEHICLE_ISMOVING"));
            Assert.Equal(-1f, body.GetFloat("_vehiculeDirection"));
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Fact]
        public void UpdatePositionWithoutInterpolationUsesTheTruncatedCell()
        {
            var character = Character(1, ("_interpolatePosition", false));
            // Without interpolation, (3.9, 2.2) truncates to (3, 2), and the 0.5 elevation goes
            // into z.
            character.UpdatePosition(new Vector3(3.9f, 2.2f, 0), 0.5f, false);
            Assert.Equal(new Vector4(3, 2, 0.5f, 0), _bodies[0].sharedMaterial.GetVector(CharacterPosition));
        }

        [Theory]
        [InlineData(false, 1, 3, 5, 7)]
        [InlineData(true, 3, 1, 7, 5)]
        public void AFlippedVehicleSwapsXAndZOfItsPositionAndSize(bool flipX, float px, float pz, float sx, float sz)
        {
            // A flipped vehicle swaps x and z of both vectors and leaves y and w alone.
            // _vehiculeSize ends up in the material property "_vehiculeVolume".
            var character = Character(1, ("_isVehicule", true), ("_vehiculePosition", new Vector4(1, 2, 3, 4)), ("_vehiculeSize", new Vector4(5, 6, 7, 8)));
            character.UpdatePosition(new Vector3(1.5f, 1.5f, 0), 0, flipX);
            var body = _bodies[0].sharedMaterial;
            Assert.Equal(new Vector4(px, 2, pz, 4), body.GetVector("_vehiculePosition"));
            Assert.Equal(new Vector4(sx, 6, sz, 8), body.GetVector("_vehiculeVolume"));
        }

        public static TheoryData<string, SOrthographicShadowVolume[], SOrthographicShadowVolume[], float> Prefixes()
        {
            // The table's Soldier volume (-0.25, -0.25, 0) placed at cell (2, 1, 0), which is what
            // position (2.5, 1.5) with elevation 0 gives. The default and Ghost volumes sit
            // directly on that cell.
            var soldier = DemoScene.Volume(new Vector3(1.75f, 0.75f, 0), new Vector3(0.5f, 0.5f, 1.5f));
            var none = new SOrthographicShadowVolume[0];
            return new TheoryData<string, SOrthographicShadowVolume[], SOrthographicShadowVolume[], float>
            {
                { "Soldier", new[] { soldier }, new[] { soldier }, 8f },
                // Not in the table: the default shadow, which receives and does not cast.
                { "Zombie", new[] { DemoScene.Volume(new Vector3(2, 1, 0), new Vector3(0.5f, 0.5f, 1)) }, none, 8f },
                // A simplified entry: the receiver registers as simplified and the material reads channel 1.
                { "Ghost", new[] { DemoScene.Volume(new Vector3(2, 1, 0), new Vector3(1, 1, 2)) }, none, 1f },
                { "", none, none, 8f },
            };
        }

        [Theory]
        [MemberData(nameof(Prefixes))]
        public void VolumesComeFromTheTableEntryElseTheDefaultAndNoneForAnEmptyPrefix(string prefix, SOrthographicShadowVolume[] received, SOrthographicShadowVolume[] cast, float channelMask)
        {
            var character = Character(1);
            character.UpdatePosition(new Vector3(2.5f, 1.5f, 0), 0, false);
            // Registering Soldier first shows that the later prefix replaces its volumes instead
            // of adding to them, and that "" removes them all.
            character.UpdateAnimation("Soldier", "Idle");
            character.UpdateAnimation(prefix, "Idle");

            Assert.Equal(received, Received(out var type, out _));
            // The receiver type is simplified exactly when the expected channel mask is 1, which
            // only the Ghost row has.
            Assert.Equal(channelMask == 1f ? EShadowReceiverType.simplified : EShadowReceiverType.normal, type);
            Assert.Equal(cast, Cast());
            var body = _bodies[0].sharedMaterial;
            Assert.Equal(channelMask, body.GetFloat(ChannelMaskID));
            Assert.Equal(received.Length, body.GetInt(QuantityID));
        }

        [Theory]
        [InlineData("_useVolume", false, false)]
        [InlineData("_receiveShadow", false, true)]
        [InlineData("_castShadow", true, false)]
        [InlineData(nameof(EnableShadows), false, false)]
        public void TurningAVolumeSwitchOffClearsItsRegistrations(string switchName, bool receives, bool casts)
        {
            var character = Character(1);
            character.UpdateAnimation("Soldier", "Idle");
            // EnableShadows is a static of OrthographicShadowFactory, not a field of this
            // character.
            if (switchName == nameof(EnableShadows)) EnableShadows = false;
            else Set(character, (switchName, false));
            // UpdateVolumes applies the switches. Only the side that was turned off loses its
            // registration, and _useVolume or EnableShadows clears both sides.
            character.UpdateVolumes();
            Assert.Equal(receives, _scene.Receiver.GetIds().Any());
            Assert.Equal(casts, Cast().Any());
        }

        [Fact]
        public void SetTilemapIdOverridesTheReceiverIdFromZeroUp()
        {
            var character = Character(1);
            var body = _bodies[0].sharedMaterial;
            var own = _scene.Receiver.GetFloatId(_scene.Receiver.GetIds().Single());
            // A nonzero own id keeps an override of 0 distinguishable from it.
            Assert.NotEqual(0f, own);
            Assert.Equal(own, body.GetFloat(IdID));
            character.SetTilemapId(0);
            Assert.Equal(0f, body.GetFloat(IdID));
            character.SetTilemapId(5);
            Assert.Equal(5f, body.GetFloat(IdID));
            // -1 drops the override and brings back the receiver's own id.
            character.SetTilemapId(-1);
            Assert.Equal(own, body.GetFloat(IdID));
        }

        [Fact]
        public void SetAlphadSwapsToThePlainMaterialsAndBack()
        {
            var character = Character(1);
            character.UpdatePosition(new Vector3(2.5f, 1.5f, 0), 1, false);
            var instances = Materials();
            character.SetAlphad(true);
            // Even after SetAlphad, UpdatePosition leaves the plain _sprite, _shadow and
            // _multiplier in place, and _sprite is not _body.
            character.UpdatePosition(new Vector3(2.5f, 1.5f, 0), 1, false);
            Assert.Equal(new[] { _sprite, _shadow, _multiplier }, Materials());
            character.SetAlphad(false);
            // Leaving alpha mode brings back the very instance objects, not new copies.
            Assert.Equal(instances, Materials());
            Assert.Equal(new Vector4(2, 1, 1, 0), instances[0].GetVector(CharacterPosition));
        }

        [Fact]
        public void DisablingRestoresTheDefaultsUnregistersAndLooksForTheGridAgain()
        {
            var character = Character(1);
            character.UpdateAnimation("Soldier", "Idle");
            character.UpdatePosition(new Vector3(3.5f, 1.5f, 0), 0, false);
            var instances = Materials();
            // Disabling puts back _body and the two default materials and drops both
            // registrations.
            character.enabled = false;
            Assert.Equal(new[] { _body, _shadow, _multiplier }, Materials());
            Assert.Empty(_scene.Receiver.GetIds());
            Assert.Empty(Cast());
            // While disabled, SetAlphad still leaves the defaults in place.
            character.SetAlphad(true);
            Assert.Equal(new[] { _body, _shadow, _multiplier }, Materials());

            // Now only "Other Graph", at x = -10, has a matching name. Decor stays active at x =
            // 10.
            _grid.gameObject.SetActive(false);
            var other = Build("Other Graph");
            other.transform.position = new Vector3(-10, 0, 0);
            Add<Grid>(Activate(other));
            character.enabled = true;
            Assert.Equal(instances, Materials());
            // Enabling registers the cast volume again.
            Assert.Single(Cast());
            // Relative to the new grid, x = -7.5 is 2.5, which gives 2 as before. This shows the
            // grid was looked up again.
            character.UpdatePosition(new Vector3(-7.5f, 1.5f, 0), 0, false);
            Assert.Equal(new Vector4(2, 1, 0, 0), instances[0].GetVector(CharacterPosition));
        }

        [Fact]
        public void DestroyingDestroysItsInstancesAndKeepsTheDefaults()
        {
            var character = Character(1);
            var instances = Materials();
            Object.Destroy(character);
            // Unity's overloaded == reports destroyed objects as null.
            Assert.All(instances, m => Assert.True(m == null));
            Assert.Equal(new[] { _body, _shadow, _multiplier }, Materials());
            Assert.All(Materials(), m => Assert.True(m != null));
        }

        [Fact]
        public void ABossGetsOneDepthChildPerRendererWithItsOwnMaterialPositionFlipIdAndSprite()
        {
            var bossMaterial = DemoScene.Mat("BossDepth");
            // Two body renderers and _isBoss give one BossDepth child under each body.
            var character = Character(2, ("_isBoss", true), ("_bossDepthMaterial", bossMaterial));
            _bodies[1].flipX = true;
            // Both calls pass flipX true, yet only body 1 is flipped. The last position, (2.5,
            // 1.5) with elevation 1, gives (2, 1, 1, 0).
            character.UpdatePosition(new Vector3(3.5f, 1.5f, 0), 1, true);
            character.UpdatePosition(new Vector3(2.5f, 1.5f, 0), 1, true);
            character.SetTilemapId(3);
            _bodies[0].sprite = DemoScene.TileSprite(1);
            _bodies[1].sprite = DemoScene.TileSprite(2);
            // The frame lets each child take up the sprite assigned after the last call.
            Frames(1);

            var children = _bodies.Select(b => b.GetComponentsInChildren<BossDepth>().Single()).ToArray();
            var depthMaterials = children.Select(c => c.GetComponent<SpriteRenderer>().sharedMaterial).ToArray();
            Assert.NotSame(depthMaterials[0], depthMaterials[1]);
            // The boss asset lacks the property, so the values live only on the per-child clones.
            Assert.False(bossMaterial.HasProperty(CharacterPosition));
            for (var i = 0; i < 2; i++)
            {
                var depth = children[i].GetComponent<SpriteRenderer>();
                Assert.Equal(9, children[i].gameObject.layer); // DepthMapDisplayNormalWithSimple
                Assert.Equal("BossDepth(Clone)", depthMaterials[i].name);
                Assert.Equal(new Vector4(2, 1, 1, 0), depthMaterials[i].GetVector(CharacterPosition));
                // A child's flip follows its own body renderer's flipX, not the UpdatePosition
                // argument.
                Assert.Equal((i == 1, i == 1 ? 1f : 0f), (depth.flipX, depthMaterials[i].GetFloat("_characterFlip")));
                Assert.Equal(3f, depthMaterials[i].GetFloat(IdID));
                Assert.Same(_bodies[i].sprite, depth.sprite);
            }
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Fact]
        public void ElevationFocusFillsABossVolumesFromTheCharacterTableByItsPrefix()
        {
            var boss = Asset<BossSheet>("Boss", ("_animationPrefix", "Soldier"));
            var cell = new SCellPosition { cell = new Vector3(2, 1, 0) };
            var volumes = new List<SOrthographicShadowVolume>();
            // FillVolumes appends, so both calls add to one list: the Soldier entry offset by cell
            // (2, 1, 0).
            _scene.Elevation.FillVolumes(boss, Asset<BossModuleSheet>("Module"), cell, volumes);
            Set(boss, ("_animationPrefix", "Unknown"));
            // An unknown prefix with a null module sheet yields the default volume on the cell.
            _scene.Elevation.FillVolumes(boss, null, cell, volumes);
            Assert.Equal(new[] {
                DemoScene.Volume(new Vector3(1.75f, 0.75f, 0), new Vector3(0.5f, 0.5f, 1.5f)),
                DemoScene.Volume(new Vector3(2, 1, 0), new Vector3(0.5f, 0.5f, 1)) }, volumes);
        }
    }
}
