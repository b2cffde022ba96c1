/*
 * While flipFlop is set, this toggles see-through every three seconds. It alternately reveals the
 * configured character and cell positions through data and disables them again.
 */
using UnityEngine;

namespace Rentetor.Rendering {
    public class CharacterSeeThroughTest : MonoBehaviour {
        public bool flipFlop = true;
        public bool UpdateSeeThrough;
        public Vector3[] cellsToReveal;
        public Vector3[] charsToReveal;
        public CharacterVisibilityData data;
        private float _targetTime = 3f;
        private float _time = 0;

        void Update() {
            if (flipFlop) {
                _time += Time.deltaTime;

                if (_time > _targetTime) {
                    // Subtracting the interval instead of zeroing keeps any overshoot. For
                    // example, 3.02 s accumulated leaves 0.02 s toward the next toggle.
                    _time -= _targetTime;
                    UpdateSeeThrough = !UpdateSeeThrough;
                    UpdateCoord();
                }
            }
        }

        private void UpdateCoord() {
            if (UpdateSeeThrough) {
                data.RevealSeeTroughCells(charsToReveal, cellsToReveal);
            } else {
                data.DisableSeeTroughCells();
            }
        }
    }
}
