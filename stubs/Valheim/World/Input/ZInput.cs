// Stand-in for the game's ZInput: named buttons bound to keys, read through the Unity stand-in's Input.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    /// <summary>One named button: its input path and the key it reads.</summary>
    public class ButtonDef
    {
        public string Name;
        public KeyCode Key;
        public InputAction ButtonAction;
        // A gamepad button reads as one of Unity's joystick buttons (see PadKey).
        internal KeyCode Pad;

        internal float m_lastPressed = -1f;
        internal int m_resetFrame = -1;

        /// <summary>The bound path of the keyboard and mouse (true) or of the gamepad (false); null if none.</summary>
        public string GetActionPath(bool keyboardMouse)
        {
            if (ButtonAction == null) return null;
            foreach (InputBinding b in ButtonAction.bindings)
            {
                string path = b.effectivePath;
                if (string.IsNullOrEmpty(path)) continue;
                if (path.StartsWith("<Gamepad>") != keyboardMouse) return path;
            }
            return null;
        }
    }

    private static ZInput s_instance;

    public static ZInput instance => s_instance ?? (s_instance = new ZInput());

    public static GamepadType ConnectedGamepadType => GamepadType.None;

    public static Valheim.SettingsGui.GamepadGlyphs CurrentGlyph => Valheim.SettingsGui.GamepadGlyphs.Default;

    private readonly Dictionary<string, ButtonDef> m_buttonsByName = new Dictionary<string, ButtonDef>();

    private ZInput()
    {
        // The game's default keyboard and mouse bindings.
        AddButton("Attack", KeyCode.Mouse0);
        AddButton("SecondaryAttack", KeyCode.Mouse2);
        AddButton("Block", KeyCode.Mouse1);
        AddButton("Use", KeyCode.E);
        AddButton("Hide", KeyCode.R);
        AddButton("Jump", KeyCode.Space);
        AddButton("Crouch", KeyCode.LeftControl);
        AddButton("AltDodge", KeyCode.None);
        AddButton("Run", KeyCode.LeftShift);
        AddButton("ToggleWalk", KeyCode.C);
        AddButton("AutoRun", KeyCode.Q);
        AddButton("Sit", KeyCode.X);
        AddButton("GP", KeyCode.F);
        AddButton("Forward", KeyCode.W);
        AddButton("Left", KeyCode.A);
        AddButton("Backward", KeyCode.S);
        AddButton("Right", KeyCode.D);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("Map", KeyCode.M);
        AddButton("OpenRadial", KeyCode.None);
        AddButton("OpenEmote", KeyCode.T);
        AddButton("AutoPickup", KeyCode.V);
        AddButton("Console", KeyCode.F5);
        AddButton("Chat", KeyCode.Return);
        for (int n = 1; n <= 8; n++)
        {
            AddButton("Hotbar" + n, KeyCode.Alpha1 + (n - 1));
            AddButton("Hotbar" + n + "Alt", KeyCode.None);
        }
        // Gamepad buttons: the host presses them as joystick buttons (see PadKey).
        AddButton("JoyAttack", "<Gamepad>/rightTrigger");
        AddButton("JoySecondaryAttack", "<Gamepad>/rightShoulder");
        AddButton("JoyBlock", "<Gamepad>/leftTrigger");
        AddButton("JoyJump", "<Gamepad>/buttonSouth");
        AddButton("JoyHide", "<Gamepad>/buttonNorth");
        AddButton("JoyRTrigger", "<Gamepad>/rightTrigger");
        AddButton("JoyButtonB", "<Gamepad>/buttonEast");
        AddButton("JoyMenu", "<Gamepad>/start");
        AddButton("JoyTabLeft", "<Gamepad>/leftShoulder");
        AddButton("JoyTabRight", "<Gamepad>/rightShoulder");
        AddButton("JoyCrouch", "<Gamepad>/leftStickPress");
        AddButton("JoySit", "<Gamepad>/select");
    }

    /// <summary>Adds or rebinds a button to a key.</summary>
    public ButtonDef AddButton(string name, KeyCode key)
    {
        string path = key == KeyCode.None ? null : KeyCodeToPath(key, false);
        var def = new ButtonDef { Name = name, Key = key, ButtonAction = new InputAction(name, path) };
        m_buttonsByName[name] = def;
        return def;
    }

    /// <summary>Adds or rebinds a button to an input path such as "&lt;Keyboard&gt;/f"; a keyboard or mouse path also sets its key.</summary>
    public ButtonDef AddButton(string name, string path)
    {
        var def = new ButtonDef { Name = name, Key = PathToKeyCode(path), Pad = PadKey(path), ButtonAction = new InputAction(name, path) };
        m_buttonsByName[name] = def;
        return def;
    }

    public ButtonDef GetButtonDef(string name)
        => name != null && m_buttonsByName.TryGetValue(name, out ButtonDef def) ? def : null;

    /// <summary>The bound key's short name ("E", "Mouse1"); empty (or the name) when unbound.</summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        ButtonDef def = GetButtonDef(name);
        if (def == null || (def.Key == KeyCode.None && def.GetActionPath(false) == null))
            return emptyStringOnMissing ? "" : name;
        if (def.Key != KeyCode.None) return def.Key.ToString();
        string path = def.GetActionPath(false);
        int slash = path.LastIndexOf('/');
        return slash >= 0 ? path.Substring(slash + 1) : path;
    }

    // ---- buttons by name ----

    public static bool GetButton(string name)
    {
        KeyCode key = KeyOf(instance.GetButtonDef(name));
        return key != KeyCode.None && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        ButtonDef def = instance.GetButtonDef(name);
        KeyCode key = KeyOf(def);
        if (key == KeyCode.None || def.m_resetFrame == Time.frameCount) return false;
        bool down = Input.GetKeyDown(key);
        if (down) def.m_lastPressed = Time.time;
        return down;
    }

    public static bool GetButtonUp(string name)
    {
        ButtonDef def = instance.GetButtonDef(name);
        KeyCode key = KeyOf(def);
        if (key == KeyCode.None || def.m_resetFrame == Time.frameCount) return false;
        return Input.GetKeyUp(key);
    }

    /// <summary>Seconds since the button last went down; -1 if never.</summary>
    public static float GetButtonLastPressedTimer(string name)
    {
        ButtonDef def = instance.GetButtonDef(name);
        if (def == null) return -1f;
        if (def.Key != KeyCode.None && Input.GetKeyDown(def.Key)) def.m_lastPressed = Time.time;
        return def.m_lastPressed < 0f ? -1f : Time.time - def.m_lastPressed;
    }

    /// <summary>The button reads as not pressed down or released for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name)
    {
        ButtonDef def = instance.GetButtonDef(name);
        if (def != null) def.m_resetFrame = Time.frameCount;
    }

    private static KeyCode KeyOf(ButtonDef def) => def == null ? KeyCode.None : def.Key != KeyCode.None ? def.Key : def.Pad;

    // The pad's buttons as Unity's joystick buttons, in the Xbox order (A B X Y LB RB Back Start LS RS), the triggers after them.
    private static readonly string[] s_padButtons =
        { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
          "select", "start", "leftStickPress", "rightStickPress", "leftTrigger", "rightTrigger" };

    private static KeyCode PadKey(string path)
    {
        int i = path != null && path.StartsWith("<Gamepad>/") ? System.Array.IndexOf(s_padButtons, path.Substring(10)) : -1;
        return i < 0 ? KeyCode.None : KeyCode.JoystickButton0 + i;
    }

    // ---- raw keys ----

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static bool IsGamepadActive() => false;

    public static bool IsNonClassicFunctionality() => false;

    // ---- key codes and input paths ----

    /// <summary>The input path of a key, e.g. "&lt;Keyboard&gt;/f" or "&lt;Mouse&gt;/rightButton".</summary>
    public static string KeyCodeToPath(KeyCode kc, bool emptyNoneKey = false)
    {
        if (kc == KeyCode.None) return emptyNoneKey ? "" : "<Keyboard>/None";
        switch (kc)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/backButton";
            case KeyCode.Mouse4: return "<Mouse>/forwardButton";
        }
        return "<Keyboard>/" + KeyPathName(kc);
    }

    private static string KeyPathName(KeyCode kc)
    {
        if (kc >= KeyCode.Alpha0 && kc <= KeyCode.Alpha9) return ((int)(kc - KeyCode.Alpha0)).ToString();
        if (kc >= KeyCode.Keypad0 && kc <= KeyCode.Keypad9) return "numpad" + (int)(kc - KeyCode.Keypad0);
        switch (kc)
        {
            case KeyCode.Return: return "enter";
            case KeyCode.LeftControl: return "leftCtrl";
            case KeyCode.RightControl: return "rightCtrl";
            case KeyCode.UpArrow: return "upArrow";
            case KeyCode.DownArrow: return "downArrow";
            case KeyCode.LeftArrow: return "leftArrow";
            case KeyCode.RightArrow: return "rightArrow";
            case KeyCode.BackQuote: return "backquote";
            case KeyCode.KeypadEnter: return "numpadEnter";
            case KeyCode.KeypadPeriod: return "numpadPeriod";
            case KeyCode.KeypadPlus: return "numpadPlus";
            case KeyCode.KeypadMinus: return "numpadMinus";
            case KeyCode.KeypadMultiply: return "numpadMultiply";
            case KeyCode.KeypadDivide: return "numpadDivide";
        }
        string s = kc.ToString();
        return char.ToLowerInvariant(s[0]) + s.Substring(1);
    }

    private static KeyCode PathToKeyCode(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith("<Gamepad>")) return KeyCode.None;
        foreach (KeyCode kc in System.Enum.GetValues(typeof(KeyCode)))
            if (kc != KeyCode.None && string.Equals(KeyCodeToPath(kc, false), path, System.StringComparison.OrdinalIgnoreCase))
                return kc;
        return KeyCode.None;
    }
}
