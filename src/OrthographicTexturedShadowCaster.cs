/*
 * Keeps one pooled `TexturedShadowVolume` in step with this object's position and serialized
 * settings, and hands it to the factory; it also runs in edit mode. The volume is created and
 * filled on first access. `Update` pushes it again after the transform moves or rescales.
 * `OnDisable` removes it from the factory and disposes it, so re-enabling builds a fresh one.
 */
using UnityEngine;

namespace Rentetor.Rendering
{
    [ExecuteInEditMode]
    public class OrthographicTexturedShadowCaster : MonoBehaviour
    {
        [SerializeField]
        OrthographicShadowFactory _factory;
        [SerializeField]
        Texture2D _texture;
        [SerializeField]
        float _shadowOrientation;
        [SerializeField]
        float _shadowSize;
        [SerializeField]
        float _shadowElevation;

        /// <summary>
        /// Created lazily by `ShadowVolume`, and set back to null in `Disable`.
        /// </summary>
        TexturedShadowVolume _shadowVolume;
        /// <summary>
        /// Last position and scale that were pushed, used by `Update` to detect changes.
        /// </summary>
        Vector3 _storedPos = Vector3.zero;
        Vector3 _storedSize = Vector4.one;

        TexturedShadowVolume ShadowVolume
        {
            get
            {
                // `UpdateData` reads `ShadowVolume` again, but `_shadowVolume` is already set by
                // then, so the getter does not recurse.
                if (_shadowVolume == null)
                {
                    _shadowVolume = TexturedShadowVolume.Pool();
                    UpdateData();
                }

                return _shadowVolume;
            }
        }

        void Update()
        {
            // A squared distance above 0.0001 means a move of more than 0.01 units. Position is
            // checked first, so if position and scale both change in one frame, the scale change
            // is picked up on the next frame.
            if (Vector3.SqrMagnitude(_storedPos - transform.position) > .0001f)
            {
                UpdateData();
                _storedPos = transform.position;
            }
            else if (Vector3.SqrMagnitude(_storedSize - transform.localScale) > .0001f)
            {
                UpdateData();
                _storedSize = transform.localScale;
            }
        }

        void OnDisable()
        {
            Disable();
        }

        void OnEnable()
        {
            UpdateData();
        }

        public void OnValueChanged()
            => UpdateData();

        public void OnValueChangedTexture()
        {
            UpdateData();
            UpdateData();
        }

        void Disable()
        {
            _factory.Safe()?.RemoveTexturedShadow(ShadowVolume);
            // Without a factory the getter above is skipped, so _shadowVolume may still be null.
            _shadowVolume?.Dispose();
            _shadowVolume = null;
        }

        void UpdateData()
        {
            // Does nothing while the component is inactive or has no factory, so values set in
            // that state are only pushed on the next enable or change.
            if (isActiveAndEnabled == false || _factory.IsNull())
            {
                return;
            }

            ShadowVolume.Position = new Vector3(transform.position.x, transform.position.y, _shadowElevation);
            ShadowVolume.Size = _shadowSize;
            ShadowVolume.Texture = _texture;
            // Adds 45 degrees before converting, so an orientation of 0 gives 45° ≈ 0.785 rad.
            ShadowVolume.Orientation = (45f + _shadowOrientation) * Mathf.Deg2Rad;
            _factory.SetTexturedShadow(ShadowVolume);
        }
    }
}
