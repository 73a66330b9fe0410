/*
 * Stand-in for the MenuLib plug-in (GUID nickklmao.menulib), which other plug-ins reach by
 * reflection: settings-menu builders run when the game's settings page opens, and buttons,
 * ON/OFF toggles and popup pages with a scroll view. Only the members that the plug-in resolves.
 */
using System;
using BepInEx;
using UnityEngine;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "2.0.0")]
    public class MenuLibPlugin : BaseUnityPlugin
    {
        void Awake() => MenuPageSettings.Opened += parent => MenuAPI.BuildSettings?.Invoke(parent);
    }

    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);

        internal static BuilderDelegate BuildSettings;

        public static void AddElementToSettingsMenu(BuilderDelegate builderDelegate) => BuildSettings += builderDelegate;

        static T Create<T>(string text, Transform parent, Vector2 localPosition) where T : REPOElement
        {
            var element = new GameObject(text, typeof(RectTransform)).AddComponent<T>();
            element.labelText = text;
            element.transform.parent = parent;
            element.transform.position = new Vector3(localPosition.x, localPosition.y, 0f);
            return element;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            var button = Create<REPOButton>(text, parent, localPosition);
            button.onClick = onClick;
            return button;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent,
            Vector2 localPosition, string leftButtonText, string rightButtonText, bool defaultValue)
        {
            var toggle = Create<REPOToggle>(text, parent, localPosition);
            (toggle.onToggle, toggle.leftText, toggle.rightText, toggle.state) = (onToggle, leftButtonText, rightButtonText, defaultValue);
            return toggle;
        }

        /// <summary>
        /// The dimmer, caching, spacing and position arguments are ignored here, whereas MenuLib
        /// uses them to build and place the popup.
        /// </summary>
        public static REPOPopupPage CreateREPOPopupPage(string headerText, bool pageDimmerVisibility,
            bool shouldCachePage, float spacing, Vector2? localPosition)
        {
            var page = new GameObject(headerText, typeof(RectTransform)).AddComponent<REPOPopupPage>();
            page.scrollView = new GameObject("Scroll View", typeof(RectTransform)).transform;
            page.scrollView.parent = page.transform;
            return page;
        }
    }

    /// <summary>A labelled element; Click does what a click on it does.</summary>
    public abstract class REPOElement : MonoBehaviour
    {
        public string labelText;
        public abstract void Click();
    }

    public class REPOButton : REPOElement
    {
        public Action onClick;
        public override void Click() => onClick();
        public override string ToString() => labelText;
    }

    /// <summary>Left is the "on" side: a click flips the state and reports it.</summary>
    public class REPOToggle : REPOElement
    {
        public Action<bool> onToggle;
        public string leftText, rightText;
        public bool state;

        public override void Click() => onToggle(state = !state);
        public override string ToString() => $"{labelText} [{(state ? leftText : rightText)}]";
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public Transform scrollView;

        public void AddElementToScrollView(RectTransform elementRect, Vector2 localPosition, float topPadding, float bottomPadding)
            => elementRect.parent = scrollView;

        public void OpenPage(bool openOnTop) => MenuManager.instance.pages.Add(transform);

        public void ClosePage(bool closePagesAddedOnTop)
        {
            MenuManager.instance.pages.Remove(transform);
            Destroy(gameObject);
        }
    }
}
