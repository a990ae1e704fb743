// Stand-in for the game's dialogs and menus: TextInput (the text entry dialog), UnifiedPopup with its
// popups, FejdStartup (start screen and character preview), and the Menu/Console/Chat/cinematics
// checks. Plain objects, no rendering.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Something whose text the TextInput dialog edits.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>
/// The text entry dialog. Return confirms (the receiver gets the text at once, the panel hides the
/// next frame); Escape cancels.
/// </summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public TMP_Text m_topic;

    private TextReceiver m_queuedSign;
    private bool m_bShouldHideNextFrame;

    private void Awake()
    {
        instance = this;
        m_panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_bShouldHideNextFrame = false;
        m_topic.text = topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign != null ? sign.GetText() : "";
        m_panel.SetActive(true);
    }

    private void Update()
    {
        if (!m_panel.activeSelf) return;
        if (m_bShouldHideNextFrame)
        {
            Hide();
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape)) Hide();
        else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) OnEnter();
    }

    private void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        m_queuedSign = null;
        m_bShouldHideNextFrame = true;
    }

    public void Hide()
    {
        m_queuedSign = null;
        m_bShouldHideNextFrame = false;
        m_panel.SetActive(false);
    }
}

public delegate void PopupButtonCallback();

/// <summary>A popup shown by UnifiedPopup.</summary>
public abstract class PopupBase
{
    public string m_header;
    public string m_text;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback m_yesCallback;
    public PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeHeader = true, bool localizeText = true)
    {
        m_header = localizeHeader && Localization.instance != null ? Localization.instance.Localize(header) : header;
        m_text = localizeText && Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}

/// <summary>
/// Shows the popup on top of a stack: header and body texts and the Yes/No buttons under m_popupRoot,
/// which is active only while a popup is shown.
/// </summary>
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    public GameObject m_popupRoot;
    public TMP_Text m_headerText;
    public TMP_Text m_bodyText;
    public Button m_yesButton;
    public Button m_noButton;
    public TMP_Text m_yesText;
    public TMP_Text m_noText;
    public bool m_focused;

    private readonly List<PopupBase> m_popups = new List<PopupBase>();

    private void Awake()
    {
        instance = this;
        m_yesButton.onClick.AddListener(() => (Current as YesNoPopup)?.m_yesCallback?.Invoke());
        m_noButton.onClick.AddListener(() => (Current as YesNoPopup)?.m_noCallback?.Invoke());
        ShowCurrent();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The popup shown now, or null.</summary>
    public PopupBase Current => m_popups.Count > 0 ? m_popups[m_popups.Count - 1] : null;

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.m_popups.Count > 0;

    public static void Push(PopupBase popup)
    {
        if (instance == null || popup == null) return;
        instance.m_popups.Add(popup);
        instance.ShowCurrent();
    }

    public static void Pop()
    {
        if (instance == null || instance.m_popups.Count == 0) return;
        instance.m_popups.RemoveAt(instance.m_popups.Count - 1);
        instance.ShowCurrent();
    }

    public static void SetFocus()
    {
        if (instance != null) instance.m_focused = instance.m_popups.Count > 0;
    }

    private void ShowCurrent()
    {
        PopupBase popup = Current;
        m_focused = false;
        m_popupRoot.SetActive(popup != null);
        if (popup == null) return;
        m_headerText.text = popup.m_header;
        m_bodyText.text = popup.m_text;
        bool yesNo = popup is YesNoPopup;
        m_yesButton.gameObject.SetActive(yesNo);
        m_noButton.gameObject.SetActive(yesNo);
        m_yesText.text = Localization.instance != null ? Localization.instance.Localize("$menu_yes") : "Yes";
        m_noText.text = Localization.instance != null ? Localization.instance.Localize("$menu_no") : "No";
    }
}

/// <summary>
/// The start screen. Start shows the main menu faded out; Update fades it in, and when the fade ends
/// the menu turns interactive and the menu animator plays its "startmenu_done" clip.
/// SetupCharacterPreview builds the preview character from a profile.
/// </summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public GameObject m_menuList;
    public GameObject m_playerInstance;
    public float m_menuFadeSeconds = 0.5f;

    private Animator m_menuAnimator;

    private void Awake()
    {
        instance = this;
        m_menuAnimator = GetComponent<Animator>();
        m_mainMenu.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_playerInstance != null) Destroy(m_playerInstance);
    }

    private void Start()
    {
        CanvasGroup group = m_mainMenu.GetComponent<CanvasGroup>();
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;
        m_mainMenu.SetActive(true);
        m_menuAnimator.Play("startmenu");
    }

    private void Update()
    {
        CanvasGroup group = m_mainMenu.GetComponent<CanvasGroup>();
        if (!m_mainMenu.activeSelf || group.alpha >= 1f) return;
        group.alpha = Mathf.Min(1f, group.alpha + Time.deltaTime / m_menuFadeSeconds);
        if (group.alpha < 1f) return;
        group.interactable = true;
        group.blocksRaycasts = true;
        m_menuAnimator.CrossFadeInFixedTime("startmenu_done", 0.2f);
    }

    /// <summary>Replaces the preview character with one loaded from the profile's saved data.</summary>
    public void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        m_playerInstance = null;
        if (profile == null) return;
        GameObject go = new GameObject("PlayerPreview");
        go.transform.SetParent(transform, false);
        go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        profile.LoadPlayerData(player);
        m_playerInstance = go;
    }

    public Player GetPreviewPlayer() => m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;
}

public static class CinematicsManager
{
    /// <summary>No cinematic ever plays in the stand-in.</summary>
    public static bool IsStartedPlaying() => false;
}

/// <summary>The pause menu; the stand-in never opens it.</summary>
public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The developer console; the stand-in never opens it.</summary>
public class Console : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The chat window; the stand-in has none (instance stays null).</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() => false;
}
