// Stand-in for the game's localization (selected language, $token texts), the third-person camera (zoom
// distance driven by the scroll wheel) and the start screen (FejdStartup).
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    // Stand-in only: the host picks the game's language.
    public void SetLanguage(string language) => m_language = language;

    // The stand-in has no translation tables: each $token reads as its name.
    public string Localize(string text)
        => text == null ? null : Regex.Replace(text, @"\$(\w+)", "$1");
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float m_distance = 4f;
    private float m_minDistance = 1f;
    private float m_maxDistance = 8f;
    private float m_zoomSens = 1f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate() => UpdateCamera();

    // Zooms with the scroll wheel: one notch moves the camera m_zoomSens closer or farther.
    private void UpdateCamera()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
