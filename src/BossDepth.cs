/*
 * Mirrors a boss sprite into a second SpriteRenderer on this object, which is placed on a
 * depth-map layer and given its own copy of the boss material. Initialise must run before any
 * other call, since it supplies the renderers and the source material. SetId and SetPosition write
 * shader values to that copy, and LateUpdate copies the boss's current sprite each frame.
 */
using UnityEngine;

public class BossDepth : MonoBehaviour {
    private SpriteRenderer _depthRenderer;
    private SpriteRenderer _bossRenderer;
    private Material _bossMaterial;
    private Material _depthMaterial;

    private static readonly int CharacterPositionID = Shader.PropertyToID("_characterPosition");
    private static readonly int FlipID = Shader.PropertyToID("_characterFlip");
    private static readonly int IdID = Shader.PropertyToID("_iD");

    private Material DepthMaterial {
        get {
            if (_depthMaterial == null) {
                // The copy is made lazily, on the first SetId or SetPosition call, so per-boss
                // values never touch the shared bossMaterial.
                _depthMaterial = Instantiate(_bossMaterial);
                _depthRenderer.material = _depthMaterial;
            }

            return _depthMaterial;
        }
    }

    public void Initialise(SpriteRenderer bossRenderer, Material bossMaterial) {
        var obj = gameObject;
        obj.layer = LayerMask.NameToLayer("DepthMapDisplayNormalWithSimple");
        _bossRenderer = bossRenderer;
        _depthRenderer = obj.AddComponent<SpriteRenderer>();
        _bossMaterial = bossMaterial;
    }

    public void SetId(float id) {
        DepthMaterial.SetFloat(IdID, id);
    }

    public void SetPosition(Vector3 elevatedPosition) {
        DepthMaterial.SetVector(CharacterPositionID, elevatedPosition);
        // The depth renderer takes the boss's flip, and the shader receives it as 1 or 0.
        var flipped = _depthRenderer.flipX = _bossRenderer.flipX;
        DepthMaterial.SetFloat(FlipID, flipped ? 1 : 0);
    }

    void OnDestroy() {
        // The material was instantiated for this object, so it goes with it.
        if (_depthMaterial != null) Destroy(_depthMaterial);
    }

    void LateUpdate() {
        _depthRenderer.sprite = _bossRenderer.sprite;
    }
}
