// Stand-in for the game's HUD manager (CL_UIManager) and its crosshair (UI_CrosshairController):
// a 1920x1080 canvas of RectTransforms with the meters, subtitles, run info, headers, safe-area
// text and revive group the plug-in fits into its portrait frame, and a crosshair root that the
// HUD shows while playing.
using UnityEngine;

public class UI_CrosshairController : MonoBehaviour
{
    public RectTransform crosshairRoot;
}

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;

    public UI_CrosshairController crosshairController;
    public RectTransform canvas;
    public Transform uiMeterLayoutRoot;
    public Transform subtitleParent;
    public RectTransform runInfoRoot, header, ascentHeader, highscoreHeader, tipHeader, safeAreaText, reviveGroup;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    internal static CL_UIManager Build()
    {
        var canvasObject = new GameObject("Canvas", typeof(RectTransform));
        canvasObject.AddComponent<Canvas>();
        var canvas = (RectTransform)canvasObject.transform;
        canvas.anchorMin = canvas.anchorMax = new Vector2(0.5f, 0.5f);
        canvas.sizeDelta = new Vector2(Screen.width, Screen.height);
        var ui = canvasObject.AddComponent<CL_UIManager>();
        ui.canvas = canvas;
        RectTransform hud = Stretch("HUD", canvas);
        RectTransform safe = Stretch("SafeArea", hud);
        ui.uiMeterLayoutRoot = Item("Meters", safe, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(160f, 90f), new Vector2(280f, 120f));
        ui.subtitleParent = Item("Subtitles", hud, new Vector2(0.2f, 0f), new Vector2(0.8f, 0f), new Vector2(0f, 140f), new Vector2(0f, 80f));
        ui.runInfoRoot = Item("RunInfo", safe, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-180f, -60f), new Vector2(320f, 80f));
        ui.header = Item("Header", hud, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -120f), new Vector2(900f, 90f));
        ui.ascentHeader = Item("AscentHeader", hud, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -200f), new Vector2(700f, 60f));
        ui.highscoreHeader = Item("HighscoreHeader", hud, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -260f), new Vector2(700f, 50f));
        ui.tipHeader = Item("TipHeader", hud, new Vector2(0.1f, 0f), new Vector2(0.9f, 0f), new Vector2(0f, 40f), new Vector2(0f, 40f));
        ui.safeAreaText = Item("SafeAreaText", safe, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(200f, -40f), new Vector2(360f, 40f));
        ui.reviveGroup = Item("ReviveGroup", hud, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -200f), new Vector2(500f, 120f));
        RectTransform cross = Item("Crosshair", hud, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16f, 16f));
        ui.crosshairController = cross.gameObject.AddComponent<UI_CrosshairController>();
        ui.crosshairController.crosshairRoot = Item("CrosshairRoot", cross, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16f, 16f));
        return ui;
    }

    static RectTransform Stretch(string name, RectTransform parent)
    {
        return Item(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
    }

    static RectTransform Item(string name, RectTransform parent, Vector2 min, Vector2 max, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }
}
