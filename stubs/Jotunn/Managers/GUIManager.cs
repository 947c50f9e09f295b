// Stand-in for Jotunn's GUIManager: custom GUI canvases, UI colours and fonts, input blocking, and UI builders.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager s_instance;
        public static GUIManager Instance => s_instance ??= new GUIManager();

        private static GameObject s_front, s_back;
        private static int s_inputBlocks;

        /// <summary>A screen canvas drawn over the game's own GUI.</summary>
        public static GameObject CustomGUIFront => s_front ? s_front : (s_front = MakeCanvas("CustomGUIFront", 1));

        /// <summary>A screen canvas drawn under the game's own GUI.</summary>
        public static GameObject CustomGUIBack => s_back ? s_back : (s_back = MakeCanvas("CustomGUIBack", -1));

        private static GameObject MakeCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>True when running without graphics (a dedicated server).</summary>
        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// <summary>Counts requests to keep the game's input off while a mod's window is open.</summary>
        public static void BlockInput(bool block)
        {
            // The count is only kept and nothing reads it, so game input is never blocked here,
            // unlike Jotunn, which stops player and camera input while blocked.
            s_inputBlocks = block ? s_inputBlocks + 1 : Mathf.Max(0, s_inputBlocks - 1);
        }

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(0.996f, 0.914f, 0.745f, 1f);

        private Font m_averiaSerif, m_averiaSerifBold, m_norseBold;
        public Font AveriaSerif => m_averiaSerif ? m_averiaSerif : (m_averiaSerif = FindFont("AveriaSerifLibre-Regular"));
        public Font AveriaSerifBold => m_averiaSerifBold ? m_averiaSerifBold : (m_averiaSerifBold = FindFont("AveriaSerifLibre-Bold"));
        public Font NorseBold => m_norseBold ? m_norseBold : (m_norseBold = FindFont("Norsebold"));

        // The game's font of that name when one is loaded, else a font asset of that name.
        private static Font FindFont(string name) => PrefabManager.Cache.GetPrefab<Font>(name) ?? new Font(name);

        private static RectTransform Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            if (width > 0f || height > 0f) rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            t.text = text;
            if (outline) go.AddComponent<Outline>();
            if (addContentSizeFitter) go.AddComponent<ContentSizeFitter>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            // The button gets a plain Image with no sprite, unlike Jotunn, which styles it with
            // the game's own button sprite.
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            Place(go, parent, anchorMin, anchorMax, position, width > 0f ? width : 160f, height > 0f ? height : 30f);
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            GameObject label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16,
                ValheimOrange, true, Color.black, 0f, 0f, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            ((RectTransform)label.transform).sizeDelta = Vector2.zero;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null,
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(InputField));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            InputField field = go.GetComponent<InputField>();
            field.contentType = contentType;
            field.targetGraphic = go.GetComponent<Image>();
            GameObject placeholder = CreateText(placeholderText ?? "", go.transform, Vector2.zero, Vector2.one, Vector2.zero,
                AveriaSerifBold, fontSize, Color.grey, false, Color.black, 0f, 0f, false);
            placeholder.name = "Placeholder";
            GameObject shown = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero,
                AveriaSerifBold, fontSize, Color.white, false, Color.black, 0f, 0f, false);
            // The field's textComponent and placeholder are left unset, and the second text only
            // mirrors the value through this listener, unlike Jotunn, which wires both into the
            // InputField.
            field.onValueChanged.AddListener(value => shown.GetComponent<Text>().text = value);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable flag is ignored and the panel is a flat brown Image, unlike Jotunn,
            // which uses the game's wood panel sprite and makes the panel draggable when asked.
            var go = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            go.GetComponent<Image>().color = new Color(0.36f, 0.25f, 0.16f, 1f);
            return go;
        }

        /// <summary>Colours the bar like the game's: a dark track and a light handle.</summary>
        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            if (!scrollbar) return;
            Image track = scrollbar.GetComponent<Image>();
            if (track) track.color = new Color(0f, 0f, 0f, 0.5f);
            Image handle = scrollbar.handleRect ? scrollbar.handleRect.GetComponent<Image>() : null;
            if (handle) handle.color = ValheimBeige;
        }
    }
}
