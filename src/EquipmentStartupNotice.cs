/*
 * Shows a one-time safety notice on Valheim's main menu. A Harmony postfix on FejdStartup.Start
 * starts a coroutine that checks once per frame until the native menu is active, fully opaque and
 * interactive, its animator has reached the startmenu_done clip, and UnifiedPopup has nothing else
 * showing. The coroutine then pushes a YesNoPopup. One frame later it renames the popup's buttons
 * and moves the message text into a scroll view built at runtime. Static fields are shared by
 * every call: a flag allows one notice per process, reflection handles are cached on first use,
 * and readiness errors are logged only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hearthkeeper
{
    /// <summary>
    /// The class-level attribute lets Harmony scan this class for the method-level patch attributes
    /// below.
    /// </summary>
    [HarmonyPatch]
    internal static class EquipmentStartupNotice
    {
        /// <summary>
        /// Set only after UnifiedPopup.Push returns without throwing, and checked both in the
        /// postfix and again after the wait. A later FejdStartup.Start in the same process
        /// therefore cannot show a second notice.
        /// </summary>
        private static bool _shownThisLaunch;
        /// <summary>
        /// These three handles start null and are filled on first use. The first two come from the
        /// animator's runtime type and the third from the clip-info element type. While one stays
        /// null, the lookup is simply retried on the next readiness check.
        /// </summary>
        private static MethodInfo _getCurrentMenuClips;
        private static MethodInfo _isMenuAnimatorInTransition;
        private static PropertyInfo _menuClipProperty;
        /// <summary>
        /// Readiness is polled every frame, so this flag keeps ReportMenuReadinessError down to a
        /// single warning per process.
        /// </summary>
        private static bool _reportedMenuReadinessError;

        /// <summary>
        /// Resolved once when the type initializes. A null result is absorbed by the ?. in
        /// HasFinishedNativeMenuFade and reported as a missing animator.
        /// </summary>
        private static readonly FieldInfo MenuAnimatorField = AccessTools.Field(typeof(FejdStartup), "m_menuAnimator");

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        [HarmonyPostfix]
        private static void AfterFejdStartupStart(FejdStartup __instance)
        {
            // Quits early if a notice was already pushed in this process, so repeated Start calls
            // do not start extra coroutines after that.
            if (__instance == null || _shownThisLaunch)
                return;
            // A null config entry is treated the same as the option being switched off.
            if (HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice == null ||
                !HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value)
                return;

            // The coroutine runs on the FejdStartup component, so Unity stops it if that object is
            // destroyed. The loop below also checks for a destroyed startup itself.
            __instance.StartCoroutine(ShowWhenReady(__instance));
        }

        private static IEnumerator ShowWhenReady(FejdStartup startup)
        {
            // Unity's overloaded null check makes a destroyed FejdStartup end the wait.
            while (startup != null)
            {
                // Checked again every frame, so turning the option off while waiting cancels the
                // notice before it appears.
                if (HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice == null ||
                    !HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value)
                    yield break;
                // Valheim keeps FejdStartup alive after the native menu appears. Do not show
                // our notice just because the menu is active: its CanvasGroup may still be
                // fading in and its buttons may not be interactive yet. Wait until the whole
                // native menu is fully visible and interactive, and no other popup is shown.
                if (IsMainMenuReady(startup) &&
                    UnifiedPopup.IsAvailable() &&
                    !UnifiedPopup.IsVisible())
                {
                    HearthkeeperPlugin.Log?.LogInfo(
                        "Equips+ main menu ready: native menu fade finished and controls are interactive.");
                    break;
                }
                // Waits exactly one frame before the next readiness check.
                yield return null;
            }

            // The flag is checked again because another coroutine, started by a second Start call
            // during the wait, may already have pushed the notice.
            if (startup == null || _shownThisLaunch)
                yield break;

            // C# does not allow yield return inside a try block that has a catch clause. This flag
            // carries the Push result out so the code can decide whether to continue after the
            // next yield.
            bool shown = false;
            try
            {
                PopupButtonCallback onContinue = Continue;
                PopupButtonCallback onNoMore = DisableFutureNotices;

                UnifiedPopup.Push(new YesNoPopup(
                    "Hearthkeeper Equips+ Safety Notice",
                    BuildMessage(),
                    onContinue,
                    onNoMore,
                    false,
                    false));
                // Set only after a successful Push. A push that throws leaves the flag false, so a
                // later Start can try again.
                _shownThisLaunch = true;
                shown = true;
            }
            catch (Exception ex)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Could not show the Equips+ startup safety notice: " + ex.Message);
            }
            if (!shown)
                yield break;

            // Valheim's Yes/No wrapper uses generic $menu_yes/$menu_no labels.
            // Relabel the existing buttons without changing
            // the native popup layering, scaling or animation.
            yield return null;
            try
            {
                // Both helpers find the popup by searching for an active UnifiedPopup, so they
                // depend on the notice being on screen one frame after Push. SetFocus runs after
                // the buttons are renamed and the text has been moved.
                RelabelButtons();
                ConfigureScrollableMessage();
                UnifiedPopup.SetFocus();
                HearthkeeperPlugin.Log?.LogInfo(
                    "Equips+ startup safety notice displayed at main menu.");
            }
            catch (Exception ex)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Could not finish the Equips+ startup notice presentation: " + ex.Message);
            }
        }

        /// <summary>
        /// Fully visible and interactive native Valheim main-menu condition.
        /// </summary>
        private static bool IsMainMenuReady(FejdStartup startup)
        {
            // A playing cinematic counts as not ready, whatever state the menu objects are in.
            if (startup == null || CinematicsManager.IsStartedPlaying())
                return false;

            // The main menu root and the menu list must both be active in the hierarchy, not just
            // enabled locally.
            if (startup.m_mainMenu == null ||
                !startup.m_mainMenu.activeInHierarchy ||
                startup.m_menuList == null ||
                !startup.m_menuList.activeInHierarchy)
                return false;

            // Prefers a CanvasGroup on the main menu object and falls back to the nearest one
            // above the menu list. With neither present, the menu is never considered ready.
            CanvasGroup group = startup.m_mainMenu.GetComponent<CanvasGroup>();
            if (group == null)
                group = startup.m_menuList.GetComponentInParent<CanvasGroup>();
            // The 0.999 threshold accepts an alpha that ends a tiny float step below 1 after
            // fading. The group must also accept input and block raycasts.
            if (group == null ||
                group.alpha < 0.999f ||
                !group.interactable ||
                !group.blocksRaycasts)
                return false;

            bool sawInteractiveButton = false;
            // Passing true includes inactive buttons, but IsActive then filters them out. One
            // active, interactable button is enough.
            foreach (Button button in startup.m_menuList.GetComponentsInChildren<Button>(true))
            {
                if (button != null && button.IsActive() && button.IsInteractable())
                {
                    sawInteractiveButton = true;
                    break;
                }
            }

            // Short-circuiting means the reflection-based animator check only runs once every
            // cheaper check has passed.
            return sawInteractiveButton && HasFinishedNativeMenuFade(startup);
        }

        /// <summary>
        /// Confirms Valheim's authored menu fade has reached its final clip, not merely that a
        /// component has reached alpha=1. Reflection keeps this resilient if the private clip layout
        /// changes; every failure simply waits for the next frame.
        /// </summary>
        private static bool HasFinishedNativeMenuFade(FejdStartup startup)
        {
            try
            {
                // The animator is read through reflection and handled as a plain Component. Its
                // methods are then called by name on the object's runtime type.
                Component animator = MenuAnimatorField?.GetValue(startup) as Component;
                if (animator == null)
                    return ReportMenuReadinessError("FejdStartup menu animator is missing.");

                Type animatorType = animator.GetType();
                // Each lookup asks for the overload that takes one int, the layer index.
                if (_getCurrentMenuClips == null)
                    _getCurrentMenuClips = animatorType.GetMethod(
                        "GetCurrentAnimatorClipInfo", new[] { typeof(int) });
                if (_isMenuAnimatorInTransition == null)
                    _isMenuAnimatorInTransition = animatorType.GetMethod(
                        "IsInTransition", new[] { typeof(int) });
                if (_getCurrentMenuClips == null || _isMenuAnimatorInTransition == null)
                    return ReportMenuReadinessError(
                        "Menu animator clip/transition API unavailable.");

                // The same argument array, layer 0, is used for both reflective calls.
                object[] layer = { 0 };
                // While the animator is moving between states, the current clip is not treated as
                // final, so the menu is not ready yet.
                if (Convert.ToBoolean(_isMenuAnimatorInTransition.Invoke(animator, layer)))
                    return false;

                Array clips = _getCurrentMenuClips.Invoke(animator, layer) as Array;
                if (clips == null)
                    return false;

                // The fade counts as finished only when a clip playing on layer 0 is named exactly
                // startmenu_done (ordinal, case-sensitive). Any other clip means the menu is still
                // fading.
                foreach (object clipInfo in clips)
                {
                    if (clipInfo == null)
                        continue;
                    // The "clip" property is resolved from the type of the first non-null element
                    // and cached for later frames.
                    if (_menuClipProperty == null)
                        _menuClipProperty = clipInfo.GetType().GetProperty("clip");
                    UnityEngine.Object clip =
                        _menuClipProperty?.GetValue(clipInfo, null) as UnityEngine.Object;
                    if (clip != null &&
                        string.Equals(clip.name, "startmenu_done", StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any exception thrown during reflection counts as not ready and is logged once.
                // If the failure persists, the coroutine keeps waiting instead of showing the
                // notice.
                return ReportMenuReadinessError(ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly as the readiness answer.
        /// Only the first message is logged.
        /// </summary>
        private static bool ReportMenuReadinessError(string message)
        {
            if (!_reportedMenuReadinessError)
            {
                _reportedMenuReadinessError = true;
                HearthkeeperPlugin.Log?.LogWarning(
                    "Equips+ menu readiness could not be verified: " + message);
            }
            return false;
        }

        /// <summary>
        /// ConfigureScrollableMessage finds the text component by this message's opening sentence.
        /// If that sentence changes here, the search string there must change to match.
        /// </summary>
        private static string BuildMessage()
        {
            return "A quick heads-up before you get started!\n\n"
                + "Hearthkeeper makes changes to Valheim's player inventory interface, "
                + "so compatibility with other equipment, quick-slot, extra-slot, or "
                + "player-inventory UI mods cannot always be guaranteed.\n\n"
                + "If you plan to use Hearthkeeper's Equips+ feature, please empty and disable "
                + "any other mods that provide their own dedicated equipment or extra inventory "
                + "slots before turning Equips+ on.\n\n"
                + "Equips+ is disabled by default, so you can set things up at your own pace from "
                + "Hearthkeeper's configuration.\n\n"
                + "Before disabling Equips+ later, please empty Hearthkeeper's Equipment and Extra "
                + "panels first.\n\n"
                + "If items are left there, don't worry — Hearthkeeper will preserve them safely. "
                + "They will simply remain hidden and unavailable until Equips+ is enabled again.";
        }

        /// <summary>
        /// Closes the notice and leaves the config setting as it is, so the notice can appear again
        /// on the next launch.
        /// </summary>
        private static void Continue()
        {
            UnifiedPopup.Pop();
        }

        /// <summary>
        /// Sets the config entry to false and writes it to disk with Config.Save, so the notice
        /// stays off in later launches. The save is skipped when there is no plugin instance, but
        /// the popup is popped either way.
        /// </summary>
        private static void DisableFutureNotices()
        {
            if (HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice != null)
            {
                HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value = false;
                if (HearthkeeperPlugin.Instance != null)
                    HearthkeeperPlugin.Instance.Config.Save();
            }

            UnifiedPopup.Pop();
        }

        private static void RelabelButtons()
        {
            // FindObjectsOfTypeAll also returns inactive and non-scene objects. The loop below
            // therefore takes the first popup whose GameObject is active in the hierarchy.
            UnifiedPopup[] popups = Resources.FindObjectsOfTypeAll<UnifiedPopup>();
            if (popups == null || popups.Length == 0)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Could not find Valheim's UnifiedPopup to relabel the Equips+ safety notice.");
                return;
            }

            UnifiedPopup popup = null;
            for (int i = 0; i < popups.Length; i++)
            {
                UnifiedPopup candidate = popups[i];
                if (candidate != null && candidate.gameObject.activeInHierarchy)
                {
                    popup = candidate;
                    break;
                }
            }
            if (popup == null)
                return;

            // Falls back to the English words when no Localization instance exists yet.
            string yes = Localization.instance != null
                ? Localization.instance.Localize("$menu_yes")
                : "Yes";
            string no = Localization.instance != null
                ? Localization.instance.Localize("$menu_no")
                : "No";

            // Includes inactive text objects, so a button label is renamed even if it is hidden at
            // this moment.
            TMP_Text[] texts = popup.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text == null || string.IsNullOrEmpty(text.text))
                    continue;
                string trimmed = text.text.Trim();
                // Trimmed text is compared case-insensitively with both the localized word and the
                // English word. Either form becomes "Continue", and any text matching the "no"
                // forms becomes the opt-out label.
                if (string.Equals(trimmed, yes, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trimmed, "Yes", StringComparison.OrdinalIgnoreCase))
                {
                    text.text = "Continue";
                }
                else if (string.Equals(trimmed, no, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(trimmed, "No", StringComparison.OrdinalIgnoreCase))
                {
                    text.text = "Do not show this again";
                }
            }
        }

        /// <summary>
        /// Replaces the message's slot with this hierarchy: a ScrollRect holding a viewport (a
        /// near-invisible Image with RectMask2D), which holds a content rect that holds the
        /// message. A 16-pixel scrollbar with a handle is added on the right edge.
        /// </summary>
        private static void ConfigureScrollableMessage()
        {
            UnifiedPopup[] popups = Resources.FindObjectsOfTypeAll<UnifiedPopup>();
            if (popups == null || popups.Length == 0)
                return;

            UnifiedPopup popup = null;
            for (int i = 0; i < popups.Length; i++)
            {
                UnifiedPopup candidate = popups[i];
                if (candidate != null && candidate.gameObject.activeInHierarchy)
                {
                    popup = candidate;
                    break;
                }
            }
            if (popup == null)
                return;

            TMP_Text[] texts = popup.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text message = null;
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text candidate = texts[i];
                // Finds the message by the opening sentence from BuildMessage. The first text
                // containing it is used.
                if (candidate != null && !string.IsNullOrEmpty(candidate.text) &&
                    candidate.text.Contains("A quick heads-up before you get started!"))
                {
                    message = candidate;
                    break;
                }
            }
            if (message == null)
            {
                HearthkeeperPlugin.Log?.LogWarning(
                    "Could not find the Equips+ startup notice message text.");
                return;
            }

            RectTransform messageRect = message.rectTransform;
            RectTransform layoutParent = message.transform.parent as RectTransform;
            if (layoutParent == null)
                return;
            // If the message already sits inside the content object created below, the view was
            // built earlier, so it returns instead of wrapping the text twice.
            if (message.transform.parent != null &&
                message.transform.parent.name == "Hearthkeeper_NoticeContent")
                return;

            // The scroll view takes the message's sibling index and copies its anchors, pivot,
            // position and size. It therefore fills the same spot in the parent layout.
            int siblingIndex = messageRect.GetSiblingIndex();
            GameObject scrollObject = new GameObject(
                "Hearthkeeper_NoticeScroll", typeof(RectTransform), typeof(ScrollRect));
            RectTransform scrollView = scrollObject.GetComponent<RectTransform>();
            scrollView.SetParent(layoutParent, false);
            scrollView.SetSiblingIndex(siblingIndex);
            scrollView.anchorMin = messageRect.anchorMin;
            scrollView.anchorMax = messageRect.anchorMax;
            scrollView.pivot = messageRect.pivot;
            scrollView.anchoredPosition = messageRect.anchoredPosition;
            scrollView.sizeDelta = messageRect.sizeDelta;
            scrollView.localScale = Vector3.one;

            // Copying the LayoutElement means a layout group on the parent sizes the scroll view
            // exactly as it sized the text.
            LayoutElement sourceLayout = message.GetComponent<LayoutElement>();
            if (sourceLayout != null)
            {
                LayoutElement layout = scrollObject.AddComponent<LayoutElement>();
                layout.ignoreLayout = sourceLayout.ignoreLayout;
                layout.minWidth = sourceLayout.minWidth;
                layout.minHeight = sourceLayout.minHeight;
                layout.preferredWidth = sourceLayout.preferredWidth;
                layout.preferredHeight = sourceLayout.preferredHeight;
                layout.flexibleWidth = sourceLayout.flexibleWidth;
                layout.flexibleHeight = sourceLayout.flexibleHeight;
                layout.layoutPriority = sourceLayout.layoutPriority;
            }

            GameObject viewportObject = new GameObject(
                "Hearthkeeper_NoticeViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            RectTransform viewport = viewportObject.GetComponent<RectTransform>();
            viewport.SetParent(scrollView, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            // Leaves 24 pixels on the right: 16 for the scrollbar and the rest as a gap, so text
            // never runs under the bar.
            viewport.offsetMax = new Vector2(-24f, 0f);
            Graphic viewportGraphic = viewportObject.GetComponent<Image>();
            // An almost transparent Image that is still a raycast target lets drags and the scroll
            // wheel over empty space reach the ScrollRect.
            viewportGraphic.color = new Color(0f, 0f, 0f, 0.001f);
            viewportGraphic.raycastTarget = true;

            GameObject contentObject = new GameObject("Hearthkeeper_NoticeContent", typeof(RectTransform));
            RectTransform content = contentObject.GetComponent<RectTransform>();
            content.SetParent(viewport, false);
            // Content is anchored to the top and stretched across the width, with a top pivot, so
            // any height added grows downward from the top edge.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;

            messageRect.SetParent(content, false);
            messageRect.anchorMin = new Vector2(0f, 1f);
            messageRect.anchorMax = new Vector2(1f, 1f);
            messageRect.pivot = new Vector2(0.5f, 1f);
            messageRect.anchoredPosition = Vector2.zero;

            // A fixed font size replaces auto-sizing so the text has a stable preferred height to
            // measure. Overflow mode stops it being cut off; the scroll view handles the extra
            // length instead.
            message.enableAutoSizing = false;
            message.fontSize = 18f;
            message.margin = new Vector4(6f, 6f, 8f, 6f);
            message.overflowMode = TextOverflowModes.Overflow;
            // Forces a layout pass so viewport.rect reflects the new hierarchy before it is
            // measured.
            Canvas.ForceUpdateCanvases();
            // For example, a 400-pixel viewport gives a wrap width of 388, while a 90-pixel
            // viewport is clamped to 100.
            float contentWidth = Mathf.Max(100f, viewport.rect.width - 12f);
            Vector2 preferred = message.GetPreferredValues(
                message.text, contentWidth, 0f);
            // Content is never shorter than the viewport. With a 300-pixel viewport, a preferred
            // height of 520 gives 536, which scrolls. A preferred height of 200 gives 300, which
            // does not.
            float contentHeight = Mathf.Max(viewport.rect.height, preferred.y + 16f);
            content.sizeDelta = new Vector2(0f, contentHeight);
            messageRect.sizeDelta = new Vector2(0f, contentHeight);

            GameObject scrollbarObject = new GameObject(
                "Hearthkeeper_NoticeScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            RectTransform scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            scrollbarRect.SetParent(scrollView, false);
            // Anchored to the right edge at full height, with a width of 16 pixels.
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.sizeDelta = new Vector2(16f, 0f);
            scrollbarRect.anchoredPosition = Vector2.zero;
            scrollbarObject.GetComponent<Image>().color = new Color(0.12f, 0.08f, 0.04f, 0.75f);

            GameObject handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handle = handleObject.GetComponent<RectTransform>();
            handle.SetParent(scrollbarRect, false);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            // Insets the handle by 2 pixels on every side inside the bar.
            handle.offsetMin = new Vector2(2f, 2f);
            handle.offsetMax = new Vector2(-2f, -2f);
            Image handleImage = handleObject.GetComponent<Image>();
            handleImage.color = new Color(0.78f, 0.48f, 0.15f, 1f);

            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            // With BottomToTop, a value of 1 puts the handle at the top. This matches
            // verticalNormalizedPosition 1, so the notice opens at its first line.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.value = 1f;

            ScrollRect scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content from being dragged past either end, so there is no elastic
            // overscroll.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = true;
            scroll.scrollSensitivity = 28f;
            scroll.verticalScrollbar = scrollbar;
            // Permanent keeps the bar visible even when all of the text fits without scrolling.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scroll.verticalScrollbarSpacing = 4f;
            scroll.verticalNormalizedPosition = 1f;
            // A second layout pass applies the scroll setup before SetFocus runs in the caller.
            Canvas.ForceUpdateCanvases();
        }
    }
}
