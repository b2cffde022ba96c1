using System.Collections;
using UnityEngine;

namespace Rentetor.Helpers.Coroutines
{
    /// <summary>
    /// Runs coroutines from code that has no MonoBehaviour of its own, on a hidden runner object
    /// created on first use (and again if it was destroyed).
    /// </summary>
    public static class CoroutineHelper
    {
        private static Runner _runner;

        public static WaitForRentetorCoroutine StartCoroutine(IEnumerator routine)
        {
            var runner = GetRunner();
            var wait = new WaitForRentetorCoroutine(runner);
            runner.StartCoroutine(Follow(routine, wait));
            return wait;
        }

        public static bool IsNullOrStopped(this WaitForRentetorCoroutine wait) => wait == null || wait.IsStopped;

        private static Runner GetRunner()
        {
            if (_runner == null)
            {
                var gameObject = new GameObject(nameof(CoroutineHelper)) { hideFlags = HideFlags.HideAndDontSave };
                _runner = gameObject.AddComponent<Runner>();
            }
            return _runner;
        }

        /// <summary>
        /// Runs routine as a nested coroutine, then marks wait as ended.
        /// </summary>
        private static IEnumerator Follow(IEnumerator routine, WaitForRentetorCoroutine wait)
        {
            try
            {
                yield return routine;
            }
            finally
            {
                wait.MarkEnded();
            }
        }

        private sealed class Runner : MonoBehaviour
        {
        }
    }
}
