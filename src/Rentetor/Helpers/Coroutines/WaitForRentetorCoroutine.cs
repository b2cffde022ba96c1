using System.Collections;
using UnityEngine;

namespace Rentetor.Helpers.Coroutines
{
    /// <summary>
    /// Follows a routine started by CoroutineHelper. Yielding it waits, one frame at a time, until
    /// that routine has ended. It also counts as stopped once the runner that ran the routine is
    /// destroyed, since the engine then drops the routine without finishing it.
    /// </summary>
    public class WaitForRentetorCoroutine : IEnumerator
    {
        private readonly MonoBehaviour _runner;
        private bool _ended;

        internal WaitForRentetorCoroutine(MonoBehaviour runner) => _runner = runner;

        public bool IsRunning => !_ended && _runner != null;

        public bool IsStopped => !IsRunning;

        public object Current => null;

        public bool MoveNext() => IsRunning;

        public void Reset() { }

        internal void MarkEnded() => _ended = true;
    }
}
