/*
 * Flips the global OrthographicShadowFactory.EnableShadows switch each time the linked LButton is
 * clicked, then writes the new state into the label. The click handler is subscribed in Awake and
 * unsubscribed in OnDestroy, and both pass the same cached delegate.
 */
using UnityEngine;
using Rentetor.Tools.GUI;
using System;
using TMPro;

namespace Rentetor.Rendering
{
    public class EnableShadowsButton : MonoBehaviour
    {
        [SerializeField] private LButton _button = default;
        [SerializeField] private TextMeshProUGUI _text = default;
        
        #region Cached Delegates
        
        private Action _onClick;
        
        /// <summary>
        /// Built on first access so every later access returns that same delegate instance instead
        /// of creating a new one.
        /// </summary>
        private Action OnClickAction => _onClick ??= OnClick;
        
        #endregion

        #region Unity Behaviour
        
        private void Awake()
        {
            Register(toggle: true);
        }

        private void OnDestroy()
        {
            Register(toggle: false);
        }

        #endregion
        
        #region Methods

        private void Register(bool toggle)
        {
            _button.ListenClick(OnClickAction, toggle);
        }

        // Toggles the ShadowFactory active state
        private void OnClick()
        {
            OrthographicShadowFactory.EnableShadows = !OrthographicShadowFactory.EnableShadows;
            _text.SafeSetText("SHADOWS: " + (OrthographicShadowFactory.EnableShadows ? "Enabled" : "Disabled"));
        }

        #endregion
    }
}
