// Stand-in for the game's localization (CL_LocalizationManager) and its main menu (MenuManager).
// The localization manager is persistent: on Awake it loads the saved language (without it being
// a new choice), and LoadLocalization(language, save) loads a language's string table and, when
// saved, keeps it as the player's choice. The main menu object shows its `menu` panel on the
// main-menu scene (a RectTransform panel).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_LocalizationManager : MonoBehaviour
{
    public static CL_LocalizationManager instance;
    /// <summary>The language the player chose in the game's settings (persisted by the game).</summary>
    public static string savedLanguage = "english";

    public string currentLanguage;
    readonly Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);

    static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        // key: english, russian
        { "menu.play", new[] { "Play", "Играть" } },
        { "menu.settings", new[] { "Settings", "Настройки" } },
        { "menu.quit", new[] { "Quit", "Выход" } },
        { "hud.height", new[] { "Height", "Высота" } },
        { "pause.resume", new[] { "Resume", "Продолжить" } },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        LoadLocalization(savedLanguage, false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLocalization(string language, bool save)
    {
        if (string.IsNullOrEmpty(language)) language = "english";
        currentLanguage = language;
        int column = language.Equals("russian", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        table.Clear();
        foreach (var pair in Strings) table[pair.Key] = pair.Value[column];
        if (save) savedLanguage = language;
    }

    public string GetString(string key)
    {
        string value;
        return table.TryGetValue(key, out value) ? value : key;
    }
}

public class MenuManager : MonoBehaviour
{
    /// <summary>The main menu's panel (hidden until the menu starts).</summary>
    public RectTransform menu;

    void Awake()
    {
        var panel = new GameObject("MainMenuPanel", typeof(RectTransform));
        menu = (RectTransform)panel.transform;
        menu.SetParent(transform, false);
        panel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        menu.gameObject.SetActive(true);
        CL_GameManager.showCursor = true;
    }
}
