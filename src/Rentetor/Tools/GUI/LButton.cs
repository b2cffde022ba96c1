using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Rentetor.Tools.GUI
{
    /// <summary>
    /// A clickable element; the engine's event system delivers the click.
    /// </summary>
    public class LButton : MonoBehaviour, IPointerClickHandler
    {
        private Action _onClick;

        /// <summary>
        /// Registers or unregisters a click callback; pass the same delegate instance for both.
        /// Registering twice keeps a single entry.
        /// </summary>
        public void ListenClick(Action callback, bool toggle)
        {
            _onClick -= callback;
            if (toggle) _onClick += callback;
        }

        public void OnPointerClick(PointerEventData eventData) => _onClick?.Invoke();
    }
}
