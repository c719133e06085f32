// Stand-in for MenuLib (a menu helper library): settings-menu builders run from a Harmony postfix on
// the game's MenuPageSettings.Start; buttons, labels, toggles and popup pages are plain UI objects.
using System;
using System.Collections.Generic;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);
        static readonly List<BuilderDelegate> settingsBuilders = new();
        static GameObject root;

        // Patched once, when the plug-in first touches MenuAPI. Popup pages are game menu pages, so
        // the game's PageCloseAll closes them too.
        static MenuAPI()
        {
            var harmony = new Harmony("menulib.standin");
            harmony.Patch(AccessTools.Method(typeof(MenuPageSettings), "Start"), postfix: new HarmonyMethod(typeof(MenuAPI), nameof(SettingsPageStarted)));
            harmony.Patch(AccessTools.Method(typeof(MenuManager), nameof(MenuManager.PageCloseAll)), postfix: new HarmonyMethod(typeof(REPOPopupPage), nameof(REPOPopupPage.CloseAll)));
        }

        static void SettingsPageStarted(MenuPageSettings __instance)
        {
            foreach (var build in settingsBuilders.ToArray())
                try { build(__instance.transform); } catch (Exception e) { Debug.LogException(e); }
        }

        public static void AddElementToSettingsMenu(BuilderDelegate builderDelegate) => settingsBuilders.Add(builderDelegate);

        // A child under parent with a RectTransform and the element component.
        internal static T Element<T>(string name, Transform parent, Vector2 localPosition, Vector2 size) where T : REPOElement
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            rt.localPosition = localPosition; rt.sizeDelta = size;
            var e = go.AddComponent<T>(); e.rectTransform = rt;
            return e;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>(); tmp.text = text;
            return tmp;
        }

        internal static Button Clickable(Transform parent, string text, Action onClick, out TextMeshProUGUI label, string name = null)
        {
            var go = new GameObject(name ?? text); go.AddComponent<RectTransform>(); go.transform.SetParent(parent, false);
            var b = go.AddComponent<Button>(); b.onClick.AddListener(() => onClick?.Invoke());
            label = Text(go.transform, "Label", text);
            return b;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var e = Element<REPOButton>(text, parent, localPosition, new Vector2(200, 30));
            e.onClick = onClick;
            e.button = e.gameObject.AddComponent<Button>(); e.button.onClick.AddListener(() => e.onClick?.Invoke());
            e.labelTMP = Text(e.transform, "Label", text);
            return e;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            var e = Element<REPOLabel>(text, parent, localPosition, new Vector2(200, 30));
            e.labelTMP = Text(e.transform, "Label", text);
            return e;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default,
            string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
        {
            var e = Element<REPOToggle>(text, parent, localPosition, new Vector2(380, 30));
            e.labelTMP = Text(e.transform, "Label", text);
            e.leftButton = Clickable(e.transform, leftButtonText, () => e.SetState(true, true), out e.leftButtonTMP, "Left Button");
            e.rightButton = Clickable(e.transform, rightButtonText, () => e.SetState(false, true), out e.rightButtonTMP, "Right Button");
            e.SetState(defaultValue, false);
            e.onToggle = onToggle;
            return e;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage = false,
            bool pageDimmerVisibility = false, float spacing = 5f)
        {
            // The page is built active under the stand-in menu root; OpenPage lists it as open.
            if (!root) { root = new GameObject("MenuLib Pages"); root.AddComponent<RectTransform>(); }
            var page = Element<REPOPopupPage>("Menu Page " + headerText, root.transform, new Vector2(presetSide == REPOPopupPage.PresetSide.Left ? -200 : 200, 0), new Vector2(420, 460));
            page.presetSide = presetSide; page.isCachedPage = shouldCachePage; page.pageDimmerVisibility = pageDimmerVisibility; page.spacing = spacing;
            page.headerTMP = Text(page.transform, "Header", headerText);
            var content = new GameObject("Scroll View Content"); content.AddComponent<RectTransform>(); content.transform.SetParent(page.transform, false);
            page.scrollContent = content.transform;
            return page;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform;
    }

    public class REPOButton : REPOElement
    {
        public Button button;
        public TextMeshProUGUI labelTMP;
        public Action onClick;
    }

    public class REPOLabel : REPOElement
    {
        public TextMeshProUGUI labelTMP;
    }

    public class REPOToggle : REPOElement
    {
        public TextMeshProUGUI labelTMP, leftButtonTMP, rightButtonTMP;
        public Button leftButton, rightButton;
        public Action<bool> onToggle;
        public bool state;
        public void SetState(bool newState, bool invokeCallback)
        {
            state = newState;
            if (invokeCallback) onToggle?.Invoke(newState);
        }
    }

    public class REPOPopupPage : REPOElement
    {
        public enum PresetSide { Left, Right }
        public delegate RectTransform ScrollViewBuilderDelegate(Transform scrollView);
        // Open pages in the order they were opened; the last is on top.
        static readonly List<REPOPopupPage> open = new();

        public TextMeshProUGUI headerTMP;
        public Transform scrollContent;
        public PresetSide presetSide;
        public bool isCachedPage, pageDimmerVisibility;
        public float spacing;
        float contentHeight;

        public void AddElement(MenuAPI.BuilderDelegate builderDelegate) => builderDelegate(transform);

        // Scroll elements stack downwards, each spacing below the previous one.
        public void AddElementToScrollView(ScrollViewBuilderDelegate scrollViewBuilderDelegate)
        {
            var rt = scrollViewBuilderDelegate(scrollContent);
            if (!rt) return;
            if (rt.transform.parent != scrollContent) rt.transform.SetParent(scrollContent, false);
            rt.localPosition = new Vector3(rt.localPosition.x, -contentHeight, 0);
            contentHeight += rt.sizeDelta.y + spacing;
        }

        internal static void CloseAll() { foreach (var p in open.ToArray()) if (p) p.ClosePage(false); open.Clear(); }

        public void OpenPage(bool openOnTop)
        {
            open.RemoveAll(p => !p);
            if (!openOnTop) foreach (var p in open.ToArray()) if (p != this) p.ClosePage(false);
            if (!open.Contains(this)) open.Add(this);
            gameObject.SetActive(true);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            open.RemoveAll(p => !p);
            int at = open.IndexOf(this);
            if (closePagesAddedOnTop && at >= 0) foreach (var p in open.GetRange(at + 1, open.Count - at - 1)) p.ClosePage(false);
            open.Remove(this);
            gameObject.SetActive(false);
            // An uncached page is built afresh next time.
            if (!isCachedPage) Destroy(gameObject);
        }
    }
}
