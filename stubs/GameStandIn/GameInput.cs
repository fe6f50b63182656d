// Stand-in for the game's input layer (ZInput): named buttons, mouse and pad read from UnityEngine.Input.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    // Keyboard Hide is R; pad buttons are joystick buttons (B 1, right stick press 9, D-pad left/right 11/12).
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Hide", KeyCode.R },
        { "JoyHide", KeyCode.JoystickButton9 },
        { "JoyButtonB", KeyCode.JoystickButton1 },
        { "JoyDPadLeft", KeyCode.JoystickButton11 },
        { "JoyDPadRight", KeyCode.JoystickButton12 },
    };

    // Stand-in only: the key behind a button name, so the host can press game buttons by name.
    public static bool StandInButtonKey(string name, out KeyCode key) => m_buttons.TryGetValue(name, out key);

    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out KeyCode k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k);
    public static bool GetButtonUp(string name) => m_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyUp(k);

    public static Vector2 GetMouseDelta() => Input.mouseDelta;

    // Read by the camera zoom; patched by name.
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    // The stand-in has no analog stick: it always reads centred.
    public static float GetJoyRightStickX() => 0f;
}
