/*
 * Applies an extra "_additionalOffset" vector to this object's renderer through a fresh property
 * block. The main texture and any external alpha from the renderer's existing block are copied
 * into it, because SetPropertyBlock replaces the whole block. Enabling or resetting the component
 * applies the offset, and disabling it restores the block captured at that time.
 */
using UnityEngine;

// this script is executed in edit mode to ensure the shadow is correctly aligned with the sprite
[RequireComponent(typeof(SpriteRenderer))]
[ExecuteInEditMode]
public class OrthographicShadowSpriteOffset : MonoBehaviour {
    [SerializeField] private Vector2 _offsetValue = Vector2.zero;
    [SerializeField] private Renderer _renderer;

    private MaterialPropertyBlock _propertyBloc;
    private MaterialPropertyBlock _originalPropertyBloc;

    private void Reset() {
        UpdateOffset();
    }

    private void OnEnable() {
        if (isActiveAndEnabled) {
            UpdateOffset();
        }
    }

    private void OnDisable() {
        if (_originalPropertyBloc != null) {
            _renderer?.SetPropertyBlock(_originalPropertyBloc);
        }

        // Clearing both blocks means a second OnDisable without a new UpdateOffset restores
        // nothing.
        _propertyBloc = null;
        _originalPropertyBloc = null;
    }

    private void UpdateOffset() {
        // This reassigns _renderer each time, replacing any serialized value.
        _renderer = GetComponent<Renderer>();
        _propertyBloc = new MaterialPropertyBlock();
        _originalPropertyBloc = new MaterialPropertyBlock();
        _renderer.GetPropertyBlock(_originalPropertyBloc);
        var tex = _originalPropertyBloc.GetTexture("_MainTex");
        if (tex != null) {
            _propertyBloc.SetTexture("_MainTex", tex);
        }

        var originalEnableExternalAlpha = _originalPropertyBloc.GetFloat("_EnableExternalAlpha");
        // The flag is a float, so any value above 0.5 counts as on.
        if (originalEnableExternalAlpha > 0.5f) {
            _propertyBloc.SetFloat("_EnableExternalAlpha", originalEnableExternalAlpha);
            _propertyBloc.SetTexture("_AlphaTex", _originalPropertyBloc.GetTexture("_AlphaTex"));
        }

        _propertyBloc.SetVector("_additionalOffset",
            new Vector4(_offsetValue.x, _offsetValue.y, 0, 0));
        _renderer.SetPropertyBlock(_propertyBloc);
    }
}
