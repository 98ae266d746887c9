// Stand-in for Valheim (assembly_valheim.dll): the game session, HUD, messages, map pins, inventory screen, console, localization and helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i other && Equals(other);
    }

    public override int GetHashCode()
    {
        return x.GetHashCode() ^ (y.GetHashCode() << 16);
    }

    public static bool operator ==(Vector2i a, Vector2i b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(Vector2i a, Vector2i b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}

public static class StringExtensionMethods
{
    /// <summary>The game's string hash: the same on every machine and run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab name of an instance: its name up to the first '(' or space ("Wolf(Clone)" is "Wolf").</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>A random id from Unity's random numbers, so a seeded world draws the same ids.</summary>
    public static long GenerateUID()
    {
        return UnityEngine.Random.Range(1, int.MaxValue);
    }
}

/// <summary>The local player's profile: id, name and home point.</summary>
public class PlayerProfile
{
    public long m_playerID;
    public string m_playerName = "";
    public Vector3 m_homePoint;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_customSpawnPoint;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = Utils.GenerateUID();
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetName()
    {
        return m_playerName;
    }

    public Vector3 GetHomePoint()
    {
        return m_homePoint;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return m_customSpawnPoint;
    }

    public bool HaveCustomSpawnPoint()
    {
        return m_haveCustomSpawnPoint;
    }
}

/// <summary>The running game: the local profile, world level and sleep state.</summary>
public class Game : MonoBehaviour
{
    public static Game m_instance;
    public static int m_worldLevel;
    public static float m_foodRate = 1f;

    public PlayerProfile m_playerProfile;
    public GameObject m_playerPrefab;
    public bool m_firstSpawn = true;
    public bool m_sleeping;

    public static Game instance => m_instance;

    public void Awake()
    {
        m_instance = this;
        if (m_playerProfile == null)
        {
            m_playerProfile = new PlayerProfile("Player");
        }
        Application.quitting += OnApplicationQuit;
    }

    /// <summary>Quitting the application shuts the session down (which saves the world).</summary>
    public void OnApplicationQuit()
    {
        Application.quitting -= OnApplicationQuit;
        if (ZNet.instance != null)
        {
            ZNet.instance.Shutdown();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register("SleepStart", RPC_SleepStart);
            ZRoutedRpc.instance.Register("SleepStop", RPC_SleepStop);
        }
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    /// <summary>The first frame with a player prefab and a scene spawns the local player at the profile's home point.</summary>
    public void Update()
    {
        if (m_firstSpawn && m_playerPrefab != null && Player.m_localPlayer == null && ZNetScene.instance != null)
        {
            m_firstSpawn = false;
            SpawnPlayer(m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : m_playerProfile.GetHomePoint());
        }
    }

    /// <summary>Creates the local player from the player prefab and gives it the profile's id and name.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        if (player != null)
        {
            player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        }
        return player;
    }

    public void RPC_SleepStart(long sender)
    {
        m_sleeping = true;
    }

    public void RPC_SleepStop(long sender)
    {
        m_sleeping = false;
    }
}

/// <summary>A fill bar of the HUD: keeps its value and colour.</summary>
public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public float m_maxValue = 1f;
    public Color m_color = Color.white;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp(value, 0f, m_maxValue);
    }

    public float GetValue()
    {
        return m_value;
    }

    public void SetColor(Color color)
    {
        m_color = color;
    }

    public Color GetColor()
    {
        return m_color;
    }
}

/// <summary>The HUD: the mount panel follows what the local player rides.</summary>
public class Hud : MonoBehaviour
{
    public static Hud m_instance;

    public GameObject m_mountPanel;
    public GuiBar m_mountHealthBarFast;
    public GuiBar m_mountStaminaBar;
    public TextMeshProUGUI m_mountStaminaText;
    public GuiBar m_eitrBarFast;
    public Animator m_eitrAnimator;
    public bool m_userHidden;

    public static Hud instance => m_instance;

    /// <summary>The placeholder HUD: the mount panel (health bar above the stamina bar, its figure inside), and the eitr bar with its flash.</summary>
    public void Awake()
    {
        m_instance = this;
        // The stub builds the mount panel and bars in code. In the game, the Hud's panels and bars
        // are assigned on its prefab rather than created in Awake.
        m_mountPanel = new GameObject("MountPanel");
        m_mountPanel.transform.SetParent(transform, false);
        m_mountHealthBarFast = Bar("health_fast", m_mountPanel.transform, 20f);
        m_mountStaminaBar = Bar("stamina_fast", m_mountPanel.transform, 0f);
        m_mountStaminaText = new GameObject("StaminaText").AddComponent<TextMeshProUGUI>();
        m_mountStaminaText.transform.SetParent(m_mountStaminaBar.transform, false);
        m_eitrBarFast = Bar("eitr_fast", transform, -60f);
        m_eitrBarFast.SetColor(new Color(0.6f, 0.2f, 0.9f));
        m_eitrAnimator = m_eitrBarFast.gameObject.AddComponent<Animator>();
        m_mountPanel.SetActive(false);
    }

    private static GuiBar Bar(string name, Transform parent, float y)
    {
        GameObject bar = new GameObject(name);
        bar.transform.SetParent(parent, false);
        bar.transform.localPosition = new Vector3(0f, y, 0f);
        return bar.AddComponent<GuiBar>();
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsUserHidden()
    {
        return m_instance != null && m_instance.m_userHidden;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            UpdateMount(player, Time.deltaTime);
        }
    }

    /// <summary>Shows the mount panel with the mount's health and stamina while the player rides.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMount(Player player, float dt)
    {
        Sadle sadle = player != null ? player.GetDoodadController() as Sadle : null;
        Character mount = sadle != null ? sadle.m_character : null;
        if (m_mountPanel != null)
        {
            m_mountPanel.SetActive(mount != null);
        }
        if (mount == null)
        {
            return;
        }
        float maxHealth = mount.GetMaxHealth();
        if (m_mountHealthBarFast != null)
        {
            m_mountHealthBarFast.SetValue(maxHealth > 0f ? mount.GetHealth() / maxHealth : 0f);
        }
        float maxStamina = sadle.GetMaxStamina();
        if (m_mountStaminaBar != null)
        {
            m_mountStaminaBar.SetValue(maxStamina > 0f ? sadle.GetStamina() / maxStamina : 0f);
        }
        if (m_mountStaminaText != null)
        {
            m_mountStaminaText.text = Mathf.CeilToInt(sadle.GetStamina()).ToString(CultureInfo.InvariantCulture);
        }
    }

    public void EitrBarEmptyFlash()
    {
        if (m_eitrAnimator != null)
        {
            m_eitrAnimator.SetTrigger("flash");
        }
    }
}

/// <summary>On-screen messages: the centre text with its fades, the top-left queue, and a log of everything shown.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public struct CrossFadeText
    {
        public TextMeshProUGUI text;
        public float alpha;
        public float time;
    }

    public static MessageHud m_instance;

    public TextMeshProUGUI m_messageText;
    public TextMeshProUGUI m_messageCenterText;
    public Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    public List<CrossFadeText> _crossFadeTextBuffer = new List<CrossFadeText>();

    /// <summary>Every message shown, localized, in order (the stand-in's record for a host to print).</summary>
    public List<string> m_messageLog = new List<string>();

    public static MessageHud instance => m_instance;

    public void Awake()
    {
        m_instance = this;
        if (m_messageText == null)
        {
            m_messageText = new GameObject("MessageText").AddComponent<TextMeshProUGUI>();
        }
        if (m_messageCenterText == null)
        {
            m_messageCenterText = new GameObject("MessageCenterText").AddComponent<TextMeshProUGUI>();
        }
    }

    public void Start()
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<int, string>("ShowMessage", RPC_ShowMessage);
        }
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public void RPC_ShowMessage(long sender, int type, string text)
    {
        ShowMessage((MessageType)type, text);
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool hideIcon = false, bool localize = true)
    {
        if (Hud.IsUserHidden())
        {
            return;
        }
        if (localize)
        {
            text = Localization.instance.Localize(text);
        }
        m_messageLog.Add(text);
        if (type == MessageType.TopLeft)
        {
            m_msgQeue.Enqueue(new MsgData { m_text = text, m_amount = amount, m_icon = hideIcon ? null : icon });
        }
        else if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
            AddCrossFadeText(m_messageCenterText, 1f, 0f);
            AddCrossFadeText(m_messageCenterText, 0f, 4f);
        }
    }

    public void AddCrossFadeText(TextMeshProUGUI text, float alpha, float time)
    {
        _crossFadeTextBuffer.Add(new CrossFadeText { text = text, alpha = alpha, time = time });
    }

    /// <summary>Applies the fades queued since the last frame and shows the next top-left message.</summary>
    public void Update()
    {
        foreach (CrossFadeText fade in _crossFadeTextBuffer)
        {
            if (fade.text != null)
            {
                fade.text.CrossFadeAlpha(fade.alpha, fade.time, true);
            }
        }
        _crossFadeTextBuffer.Clear();

        if (m_msgQeue.Count > 0)
        {
            MsgData msg = m_msgQeue.Dequeue();
            m_messageText.text = msg.m_amount > 0 ? msg.m_text + " x" + msg.m_amount : msg.m_text;
        }
    }
}

/// <summary>The map: its mode and the pins on it.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap m_instance;

    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;

    public static Minimap instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData
        {
            m_type = type,
            m_name = name,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }
}

/// <summary>One slot of an inventory grid.</summary>
public class InventoryElement
{
    public Vector2i m_pos;
    public bool m_used;
}

/// <summary>The slots of one inventory on the inventory screen; hover is UI state, held in <see cref="m_hoveredElement"/>.</summary>
public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public InventoryElement m_hoveredElement;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        m_elements.Clear();
        if (inventory == null)
        {
            return;
        }
        for (int y = 0; y < inventory.GetHeight(); y++)
        {
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                m_elements.Add(new InventoryElement { m_pos = new Vector2i(x, y), m_used = inventory.GetItemAt(x, y) != null });
            }
        }
    }

    public InventoryElement GetHoveredElement()
    {
        return m_hoveredElement;
    }

    public Vector2i GetElementPos(InventoryElement element)
    {
        return element != null ? element.m_pos : new Vector2i(-1, -1);
    }
}

/// <summary>The inventory screen: the player's grid and, while a chest is open, the chest's.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public EffectList m_moveItemEffects = new EffectList();
    public bool m_visible;

    public static InventoryGui instance => m_instance;

    public void Awake()
    {
        m_instance = this;
        if (m_playerGrid == null)
        {
            m_playerGrid = gameObject.AddComponent<InventoryGrid>();
        }
        if (m_containerGrid == null)
        {
            m_containerGrid = gameObject.AddComponent<InventoryGrid>();
        }
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_visible;
    }

    /// <summary>Keeps the grids on the local player's and the open chest's inventories; a chest that left the world closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && m_playerGrid != null && m_playerGrid.GetInventory() != player.GetInventory())
        {
            m_playerGrid.UpdateInventory(player.GetInventory());
        }
        if (m_currentContainer != null && (m_currentContainer.m_nview == null || !m_currentContainer.m_nview.IsValid()))
        {
            CloseContainer();
        }
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null)
        {
            m_currentContainer = container;
            m_containerGrid.UpdateInventory(container.GetInventory());
        }
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null && m_currentContainer.m_nview != null && m_currentContainer.m_nview.IsValid())
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null);
    }
}

/// <summary>The look of the world in one weather: light, ambient and fog colours.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "Clear";
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color m_fogColorDay = new Color(0.6f, 0.7f, 0.8f, 1f);
    public Color m_fogColorSunDay = new Color(1f, 0.9f, 0.8f, 1f);
    public float m_fogDensityDay = 0.001f;
    public Color m_sunColorDay = Color.white;
    public float m_lightIntensityDay = 1.2f;
}

/// <summary>Weather and daylight: applies the current environment to the scene each frame.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan s_instance;

    public Light m_dirLight;
    public Color m_sunFogColor = Color.white;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup() };
    public EnvSetup m_currentEnv;

    public static EnvMan instance => s_instance;

    public void Awake()
    {
        s_instance = this;
        if (m_currentEnv == null && m_environments.Count > 0)
        {
            m_currentEnv = m_environments[0];
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void Update()
    {
        if (m_currentEnv != null)
        {
            // The intensities are fixed here, so the scene always stays at full daylight. The
            // game's EnvMan works out the day, night, morning and evening intensities from the
            // time of day.
            SetEnv(m_currentEnv, 1f, 0f, 0f, 0f, Time.deltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_currentEnv = env;
        RenderSettings.ambientLight = env.m_ambColorDay;
        RenderSettings.fogColor = env.m_fogColorDay;
        RenderSettings.fogDensity = env.m_fogDensityDay;
        m_sunFogColor = env.m_fogColorSunDay;
        if (m_dirLight != null)
        {
            m_dirLight.color = env.m_sunColorDay;
            m_dirLight.intensity = env.m_lightIntensityDay * dayInt;
        }
    }
}

/// <summary>The chat and console text buffer.</summary>
public class Terminal : MonoBehaviour
{
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 300;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength)
        {
            m_chatBuffer.RemoveAt(0);
        }
    }

    /// <summary>A console command: the game's own and those mods add, found by their first word.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public Action<Terminal, string[]> Action;

        public ConsoleCommand(string command, string description, Action<Terminal, string[]> action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            Action = action;
            IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Whether cheat commands run: "devcommands" turns it on and off.</summary>
    public static bool m_cheat;

    static Terminal()
    {
        // Only two commands are registered here. The game registers many more console commands
        // than these.
        new ConsoleCommand("help", "Shows a list of console commands", (t, args) =>
        {
            foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command))
            {
                t.AddString(c.Command + " - " + c.Description);
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", (t, args) =>
        {
            m_cheat = !m_cheat;
            t.AddString("Dev commands: " + m_cheat);
        });
    }

    /// <summary>Runs a typed line: its first word names the command, the rest are its arguments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + words[0]);
            }
            return;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            AddString("'" + command.Command + "' is a cheat command: turn on devcommands first.");
            return;
        }
        command.Action(this, words.Skip(1).ToArray());
    }
}

public class Console : Terminal
{
    public static Console m_instance;

    public static Console instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public void Print(string text)
    {
        AddString(text);
    }
}

/// <summary>Replaces $tokens in a text with the words added for them.</summary>
public class Localization
{
    public static Localization m_instance;

    public static readonly Regex s_wordRegex = new Regex(@"\$([A-Za-z0-9_]+)");

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
            }
            return m_instance;
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
    }

    /// <summary>The word for a key (without '$'); an unknown key shows as "[key]".</summary>
    public string Translate(string word)
    {
        return m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        return s_wordRegex.Replace(text, match => Translate(match.Groups[1].Value));
    }

    /// <summary>Localizes, then fills $1, $2 ... with the given words (localized too).</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++)
        {
            result = result.Replace("[" + (i + 1) + "]", Localize(words[i]));
        }
        return result;
    }
}
