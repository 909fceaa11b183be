/*
 * Stand-in for the Jotunn modding library: its plugin id, the GUI manager that builds widgets under
 * the front GUI layer, and the configuration-synchronisation event. The host creates the front
 * layer and raises the event; the widgets are the UI stand-ins in UnityEngine.UI.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Utils;

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// What the arrival of the server's settings does: raises OnConfigurationSynchronized.
        /// </summary>
        public static void ApplyServerConfiguration(bool initial)
        {
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
        }
    }

    public class GUIManager
    {
        private static GUIManager s_instance;

        public static GUIManager Instance => s_instance ??= new GUIManager();

        /// <summary>
        /// The front GUI layer; created by the host when the game's GUI starts.
        /// </summary>
        public static GameObject CustomGUIFront { get; set; }

        public static bool InputBlocked { get; private set; }

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f);

        public static void BlockInput(bool block) => InputBlocked = block;

        /// <summary>
        /// A wooden panel; the console cannot drag it, so draggable changes nothing.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            return CreateUIObject("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
        }

        /// <summary>
        /// This stub ignores outline, outlineColor and addContentSizeFitter, unlike Jotunn, which
        /// adds an Outline in outlineColor when outline is set and a ContentSizeFitter when
        /// addContentSizeFitter is set.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = CreateUIObject("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null, int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject go = CreateUIObject("InputField", parent, anchorMin, anchorMax, position, width, height);
            InputField field = go.AddComponent<InputField>();
            field.contentType = contentType;
            field.placeholder = CreateText(placeholderText, go.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerif, fontSize, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            GameObject go = CreateUIObject("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        /// <summary>
        /// fontSize is ignored in this stub, which adds only a bare Dropdown, unlike Jotunn, which
        /// applies fontSize to the dropdown's text.
        /// </summary>
        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject go = CreateUIObject("Dropdown", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Dropdown>();
            return go;
        }

        private static GameObject CreateUIObject(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
