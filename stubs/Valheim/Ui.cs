// Stand-in for the game's interface, input, camera and statics (plain). A window counts as open while its
// component exists and is enabled; the host adds one to open it. The host sets ZInput's pressed buttons.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
}

public class Console : Terminal
{
    private static Console m_instance;
    private void Awake() => m_instance = this;
    public static bool IsVisible() => m_instance && m_instance.isActiveAndEnabled;
}

public class Chat : Terminal
{
    private static Chat m_instance;
    public static Chat instance => m_instance;
    private void Awake() => m_instance = this;
    public bool HasFocus() => isActiveAndEnabled;
}

public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    private void Awake() => m_instance = this;
    public static bool IsVisible() => m_instance && m_instance.isActiveAndEnabled;
}

public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;
    private void Awake() => m_instance = this;
    public static bool IsVisible() => m_instance && m_instance.isActiveAndEnabled;
}

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    private void Awake() => m_instance = this;
    public static bool IsVisible() => m_instance && m_instance.isActiveAndEnabled;
}

public class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;
    private void Awake() => m_instance = this;
    public static bool IsVisible() => m_instance && m_instance.isActiveAndEnabled;
}

public class Minimap : MonoBehaviour
{
    private static Minimap m_instance;
    private void Awake() => m_instance = this;
    public static bool IsOpen() => m_instance && m_instance.isActiveAndEnabled;
    /// <summary>
    /// Always false in this stub; in the game the answer depends on whether the map's text field is
    /// in use.
    /// </summary>
    public static bool InTextInput() => false;
}

public class BuildUi
{
    public bool SearchFieldFocused { get; set; }
}

public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public BuildUi m_buildUi = new BuildUi();
    public static Hud instance => m_instance;
    private void Awake() => m_instance = this;
    /// <summary>
    /// Both always false here; the game reports whether the build piece selection or the radial
    /// menu is showing.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
    public static bool InRadial() => false;
}

public static class PlayerCustomizaton
{
    public static bool IsBarberGuiVisible() => false;
}

public class PlayerController : MonoBehaviour
{
    private static float takeInputDelay;
    public static bool HasInputDelay => takeInputDelay > 0f;
}

public static class ZInput
{
    /// <summary>The buttons pressed down in this frame; the host fills and clears it.</summary>
    public static readonly HashSet<string> ButtonsDown = new HashSet<string>();
    /// <summary>
    /// Always false here, so only keyboard paths run; the game reports whether a gamepad is the
    /// active input.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool GetButtonDown(string name) => ButtonsDown.Contains(name);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    private static MessageHud m_instance;
    /// <summary>Stand-in for the HUD's text: every message shown, in order.</summary>
    public readonly List<string> m_shownMessages = new List<string>();
    public static MessageHud instance => m_instance;
    private void Awake() => m_instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0) => m_shownMessages.Add(text);
}

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public float m_fov = 65f;
    public Camera m_skyCamera;
    private Camera m_camera;
    private bool m_freeFly;

    private void Awake()
    {
        m_instance = this;
        m_camera = GetComponent<Camera>();
    }

    public static bool InFreeFly() => m_instance && m_instance.m_freeFly;

    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        if (m_freeFly) return;
        m_camera.fieldOfView = m_fov;
        if (m_skyCamera) m_skyCamera.fieldOfView = m_fov;
    }
}

public class Game : MonoBehaviour
{
    public static bool isModded = false;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name ?? string.Empty;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}
