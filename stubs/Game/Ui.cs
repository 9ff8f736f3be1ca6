// Stand-in for the game's input and text windows (ZInput, Chat, Console, TextInput, InventoryGui):
// each window is closed unless the host opens it, and keys come from UnityEngine.Input.
using UnityEngine;

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public Transform m_chatWindow;

    private void Awake()
    {
        instance = this;
        m_chatWindow = new GameObject("ChatWindow").transform;
        m_chatWindow.gameObject.SetActive(false);
    }
}

public static class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public static class InventoryGui
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}
