/*
 * Once per game launch, a Harmony postfix on FejdStartup.Start shows a compatibility warning popup
 * for Equips+. A coroutine waits until the game's popup system is available and idle before
 * showing it, then pushes a yes/no popup. The static _shownThisLaunch flag stops repeated Start
 * calls from showing it twice. One frame after the push, the coroutine relabels the buttons, wraps
 * the message text in a scroll view built at runtime, and focuses the popup. The "no" answer turns
 * the config toggle off and saves it, so later launches skip the notice.
 */
using System;
using System.Collections;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Hearthkeeper { [HarmonyPatch] internal static class EquipmentStartupNotice { private static bool _shownThisLaunch; [HarmonyPatch(typeof(FejdStartup), "Start"), HarmonyPostfix] private static void AfterFejdStartupStart(FejdStartup __instance) { if (__instance == null || _shownThisLaunch || HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice == null || !HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value) return; __instance.StartCoroutine(ShowWhenReady(__instance)); }
 /// <summary>
 /// Polls once per frame and gives up if the toggle is switched off while waiting. Both flags are
 /// checked again after the loop because another coroutine from a second Start may already have
 /// shown the notice. _shownThisLaunch is set only after Push succeeds, so a throwing Push leaves
 /// it unset and a later Start can try again. The extra yielded frame lets the popup's UI objects
 /// come into being before RelabelButtons and ConfigureScrollableMessage search for them.
 /// </summary>
 private static IEnumerator ShowWhenReady(FejdStartup startup) { while (startup != null) { if (HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice == null || !HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value) yield break; if (UnifiedPopup.IsAvailable() && !UnifiedPopup.IsVisible()) break; yield return null; } if (startup == null || _shownThisLaunch) yield break; bool shown=false; try { PopupButtonCallback onContinue=Continue; PopupButtonCallback neverAgain=DisableFutureNotices; UnifiedPopup.Push(new YesNoPopup("Hearthkeeper Equips+ Safety Notice", BuildMessage(), onContinue, neverAgain, false, false)); _shownThisLaunch=true; shown=true; } catch(Exception e){HearthkeeperPlugin.Log?.LogWarning("Could not show the Equips+ startup safety notice: "+e.Message);} if(!shown) yield break; yield return null; try { RelabelButtons(); ConfigureScrollableMessage(); UnifiedPopup.SetFocus(); } catch(Exception e) { HearthkeeperPlugin.Log?.LogWarning("Could not finish the Equips+ startup notice presentation: " + e.Message); } }
 /// <summary>
 /// ConfigureScrollableMessage finds the message text by this opening sentence, so rewording it
 /// breaks that lookup.
 /// </summary>
 private static string BuildMessage()=>"A quick heads-up before you get started!\n\nHearthkeeper makes changes to Valheim's player inventory interface, so compatibility with other equipment, quick-slot, extra-slot, or player-inventory UI mods cannot always be guaranteed.\n\nIf you plan to use Hearthkeeper's Equips+ feature, please empty and disable any other mods that provide their own dedicated equipment or extra inventory slots before turning Equips+ on.\n\nEquips+ is disabled by default, so you can set things up at your own pace from Hearthkeeper's configuration.\n\nBefore disabling Equips+ later, please empty Hearthkeeper's Equipment and Extra panels first.\n\nIf items are left there, don't worry — Hearthkeeper will preserve them safely. They will simply remain hidden and unavailable until Equips+ is enabled again.";
 private static void Continue()=>UnifiedPopup.Pop();
 /// <summary>
 /// Saving the config makes the opt-out persist across launches. The popup is popped even when the
 /// toggle entry is missing.
 /// </summary>
 private static void DisableFutureNotices(){if(HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice!=null){HearthkeeperPlugin.ShowEquipmentAuxiliaryStartupNotice.Value=false; if(HearthkeeperPlugin.Instance!=null)HearthkeeperPlugin.Instance.Config.Save();}UnifiedPopup.Pop();}
 /// <summary>
 /// FindObjectsOfTypeAll also returns inactive objects, so only the first one active in the
 /// hierarchy is used. Button labels are matched after trimming, case-insensitively, against both
 /// the localized and the English yes/no. This means untranslated labels are still caught.
 /// </summary>
 private static void RelabelButtons() { var popups=Resources.FindObjectsOfTypeAll<UnifiedPopup>(); if(popups==null||popups.Length==0){HearthkeeperPlugin.Log?.LogWarning("Could not find Valheim's UnifiedPopup to relabel the Equips+ safety notice.");return;} UnifiedPopup popup=null; for(int i=0;i<popups.Length;i++){var candidate=popups[i]; if(candidate!=null&&candidate.gameObject.activeInHierarchy){popup=candidate;break;}} if(popup==null)return; string yesText=Localization.instance!=null?Localization.instance.Localize("$menu_yes"):"Yes"; string noText=Localization.instance!=null?Localization.instance.Localize("$menu_no"):"No"; var texts=popup.GetComponentsInChildren<TMP_Text>(true); foreach(var text in texts){ if(text==null||string.IsNullOrEmpty(text.text))continue; string value=text.text.Trim(); if(string.Equals(value,yesText,StringComparison.OrdinalIgnoreCase)||string.Equals(value,"Yes",StringComparison.OrdinalIgnoreCase))text.text="Continue"; else if(string.Equals(value,noText,StringComparison.OrdinalIgnoreCase)||string.Equals(value,"No",StringComparison.OrdinalIgnoreCase))text.text="Do not show this again"; } }
 /// <summary>
 /// Moves the message text into a new hierarchy: a ScrollRect, then a masked viewport, then a
 /// top-anchored content rect. Long text can then scroll instead of overflowing the popup.
 /// </summary>
 private static void ConfigureScrollableMessage() {
  var popups=Resources.FindObjectsOfTypeAll<UnifiedPopup>(); if(popups==null||popups.Length==0)return; UnifiedPopup popup=null; for(int i=0;i<popups.Length;i++){var candidate=popups[i];if(candidate!=null&&candidate.gameObject.activeInHierarchy){popup=candidate;break;}} if(popup==null)return;
  // Finds the message by its opening sentence rather than by position among the popup's texts.
  var texts=popup.GetComponentsInChildren<TMP_Text>(true); TMP_Text message=null; for(int i=0;i<texts.Length;i++){var text=texts[i];if(text==null||string.IsNullOrEmpty(text.text))continue;if(text.text.Contains("A quick heads-up before you get started!")){message=text;break;}}
  if(message==null){HearthkeeperPlugin.Log?.LogWarning("Could not find the Equips+ startup notice message text.");return;}
  // If the text already sits under the content object, the scroll view was built earlier and
  // building it again would nest a second one.
  var textRect=message.rectTransform; var parent=textRect.parent as RectTransform; if(parent==null)return; if(textRect.parent!=null&&textRect.parent.name=="Hearthkeeper_NoticeContent")return;
  // The scroll object takes the text's sibling slot, so any parent layout keeps the same order.
  int siblingIndex=textRect.GetSiblingIndex();
  // Copying anchors, pivot, position and size makes the scroll view fill exactly the area the text
  // used to fill.
  var scrollObject=new GameObject("Hearthkeeper_NoticeScroll",typeof(RectTransform),typeof(ScrollRect)); var scroll=scrollObject.GetComponent<RectTransform>(); scroll.SetParent(parent,false); scroll.SetSiblingIndex(siblingIndex); scroll.anchorMin=textRect.anchorMin; scroll.anchorMax=textRect.anchorMax; scroll.pivot=textRect.pivot; scroll.anchoredPosition=textRect.anchoredPosition; scroll.sizeDelta=textRect.sizeDelta; scroll.localScale=Vector3.one;
  // Copying LayoutElement settings lets a parent layout group size the scroll view as it sized the
  // text.
  var oldLayout=message.GetComponent<LayoutElement>(); if(oldLayout!=null){var newLayout=scrollObject.AddComponent<LayoutElement>(); newLayout.ignoreLayout=oldLayout.ignoreLayout; newLayout.minWidth=oldLayout.minWidth; newLayout.minHeight=oldLayout.minHeight; newLayout.preferredWidth=oldLayout.preferredWidth; newLayout.preferredHeight=oldLayout.preferredHeight; newLayout.flexibleWidth=oldLayout.flexibleWidth; newLayout.flexibleHeight=oldLayout.flexibleHeight; newLayout.layoutPriority=oldLayout.layoutPriority;}
  // Leaving 24 units on the right makes room for the 16-wide scrollbar plus spacing. The
  // near-invisible image with raycastTarget gives drag and wheel events something to hit, and
  // RectMask2D clips the content.
  var viewportObject=new GameObject("Hearthkeeper_NoticeViewport",typeof(RectTransform),typeof(Image),typeof(RectMask2D)); var viewport=viewportObject.GetComponent<RectTransform>(); viewport.SetParent(scroll,false); viewport.anchorMin=Vector2.zero; viewport.anchorMax=Vector2.one; viewport.offsetMin=Vector2.zero; viewport.offsetMax=new Vector2(-24f,0f); var viewportImage=viewportObject.GetComponent<Image>(); viewportImage.color=new Color(0,0,0,0.001f); viewportImage.raycastTarget=true;
  // With top-stretch anchors and a top pivot, added height grows downward from the viewport's top
  // edge.
  var contentObject=new GameObject("Hearthkeeper_NoticeContent",typeof(RectTransform)); var content=contentObject.GetComponent<RectTransform>(); content.SetParent(viewport,false); content.anchorMin=new Vector2(0f,1f); content.anchorMax=new Vector2(1f,1f); content.pivot=new Vector2(.5f,1f); content.anchoredPosition=Vector2.zero; textRect.SetParent(content,false); textRect.anchorMin=new Vector2(0f,1f); textRect.anchorMax=new Vector2(1f,1f); textRect.pivot=new Vector2(.5f,1f); textRect.anchoredPosition=Vector2.zero;
  // ForceUpdateCanvases gives the viewport a real rect before measuring. Example: viewport 400x200
  // and preferred text height 350 give width 388 and height max(200, 366) = 366, which is 166
  // units of scroll.
  message.enableAutoSizing=false; message.fontSize=18f; message.margin=new Vector4(6,6,8,6); message.overflowMode=TextOverflowModes.Overflow; Canvas.ForceUpdateCanvases(); float width=Mathf.Max(100f,viewport.rect.width-12f); var preferred=message.GetPreferredValues(message.text,width,0f); float height=Mathf.Max(viewport.rect.height,preferred.y+16f); content.sizeDelta=new Vector2(0f,height); textRect.sizeDelta=new Vector2(0f,height);
  // The scrollbar is anchored to the scroll view's right edge, 16 wide, stretched to full height.
  var scrollbarObject=new GameObject("Hearthkeeper_NoticeScrollbar",typeof(RectTransform),typeof(Image),typeof(Scrollbar)); var scrollbar=scrollbarObject.GetComponent<RectTransform>(); scrollbar.SetParent(scroll,false); scrollbar.anchorMin=new Vector2(1f,0f); scrollbar.anchorMax=new Vector2(1f,1f); scrollbar.pivot=new Vector2(1f,.5f); scrollbar.sizeDelta=new Vector2(16f,0f); scrollbar.anchoredPosition=Vector2.zero; scrollbarObject.GetComponent<Image>().color=new Color(.12f,.08f,.04f,.75f);
  // The handle is inset 2 units on each side. BottomToTop with value 1 puts the handle at the top,
  // matching the content's starting position.
  var handleObject=new GameObject("Handle",typeof(RectTransform),typeof(Image)); var handle=handleObject.GetComponent<RectTransform>(); handle.SetParent(scrollbar,false); handle.anchorMin=Vector2.zero; handle.anchorMax=Vector2.one; handle.offsetMin=new Vector2(2,2); handle.offsetMax=new Vector2(-2,-2); var handleImage=handleObject.GetComponent<Image>(); handleImage.color=new Color(.78f,.48f,.15f,1f); var bar=scrollbarObject.GetComponent<Scrollbar>(); bar.handleRect=handle; bar.targetGraphic=handleImage; bar.direction=Scrollbar.Direction.BottomToTop; bar.value=1f;
  // A normalized position of 1 starts the view at the top of the text. The final canvas update
  // applies the new layout in the same frame.
  var scrollRect=scrollObject.GetComponent<ScrollRect>(); scrollRect.content=content; scrollRect.viewport=viewport; scrollRect.horizontal=false; scrollRect.vertical=true; scrollRect.movementType=ScrollRect.MovementType.Clamped; scrollRect.inertia=true; scrollRect.scrollSensitivity=28f; scrollRect.verticalScrollbar=bar; scrollRect.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.Permanent; scrollRect.verticalScrollbarSpacing=4f; scrollRect.verticalNormalizedPosition=1f; Canvas.ForceUpdateCanvases(); }
}}
