using UnityEngine;

/// <summary>
/// Also runs in edit mode so the fog shows in the scene view.
/// </summary>
[ExecuteInEditMode]
public class FogPostEffect : MonoBehaviour {
    [SerializeField] private Material _fogMaterial;

    private void OnRenderImage(RenderTexture source, RenderTexture destination) {
        // A null _fogMaterial copies the image without fog.
        if (_fogMaterial == null) Graphics.Blit(source, destination);
        else Graphics.Blit(source, destination, _fogMaterial);
    }
}
