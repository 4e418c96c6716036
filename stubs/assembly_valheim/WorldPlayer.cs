// Stand-in for the game's player and scene singletons (Player, Character, Humanoid, BaseAI, SEMan, EnvMan, GameCamera,
// Hud, Minimap, ClutterSystem, Settings, GraphicsSettingsManager): the fields the plug-in reads and just enough
// behaviour (the player moves and teleports, the map explores around it). Not the game's code.
using System;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class BaseAI : MonoBehaviour
{
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    private readonly System.Collections.Generic.HashSet<int> m_effects = new System.Collections.Generic.HashSet<int>();

    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool m_debugFly;
    public bool m_inShelter;
    public bool m_attachedToShip;
    private readonly SEMan m_seman = new SEMan();
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private Vector3 m_lastPosition;
    private Vector3 m_velocity;

    private void Awake()
    {
        m_localPlayer = this;
        m_lastPosition = transform.position;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // Velocity from the last frame's move; a teleport places the player after 2 s and ends once the area
    // around the target is ready (or after 15 s).
    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt > 0f) m_velocity = (transform.position - m_lastPosition) / dt;
        m_lastPosition = transform.position;
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f && transform.position != m_teleportTargetPos)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_lastPosition = m_teleportTargetPos;
        }
        if (m_teleportTimer > 2f && (m_teleportTimer > 15f
            || ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(m_teleportTargetPos)))
            m_teleporting = false;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetVelocity() => m_velocity;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InInterior() => transform.position.y > 3000f;
    public bool InShelter() => m_inShelter;
    public bool IsAttachedToShip() => m_attachedToShip;
    public SEMan GetSEMan() => m_seman;
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;
    public Light m_dirLight;
    public float m_dayLengthSec = 1200f;
    public bool m_wet;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // A day runs from 0 to 1 over the day length, starting at morning.
    public float GetDayFraction() => (0.25f + Time.time / m_dayLengthSec) % 1f;

    public Vector3 GetSunDirection()
    {
        float a = (GetDayFraction() - 0.25f) * Mathf.PI * 2f;
        return new Vector3(Mathf.Cos(a), -Mathf.Sin(a), 0.3f).normalized;
    }

    public static bool IsWet() => s_instance != null && s_instance.m_wet;
}

public class GameCamera : MonoBehaviour
{
    private static GameCamera s_instance;
    public static GameCamera instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

// The loading screen's fader (a UnityEngine UI type in the game; kept here as the engine stand-in has no UI).
public class CanvasGroup : Behaviour
{
    public float alpha = 1f;
}

public class Hud : MonoBehaviour
{
    private static Hud s_instance;
    public static Hud instance => s_instance;
    public CanvasGroup m_loadingScreen;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

// The explored map: one fog pixel per m_pixelSize metres, cleared around the player each frame.
public class Minimap : MonoBehaviour
{
    private static Minimap s_instance;
    public static Minimap instance => s_instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    private Texture2D m_fogTexture;
    private bool[] m_explored;

    private void Awake()
    {
        s_instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    private void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    private void Explore(Vector3 p, float radius)
    {
        int pixels = (int)Mathf.Ceil(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        bool changed = false;
        for (int y = cy - pixels; y <= cy + pixels; y++)
            for (int x = cx - pixels; x <= cx + pixels; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if (new Vector2(x - cx, y - cy).magnitude > pixels) continue;
                if (Explore(x, y)) changed = true;
            }
        if (changed) m_fogTexture.Apply();
    }

    // Clears one fog pixel; false when it was already explored.
    private bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        m_fogTexture.SetPixels(x, y, 1, 1, new[] { new Color(0f, 0f, 0f, 0f) });
        return true;
    }
}

public class ClutterSystem : MonoBehaviour
{
    private static ClutterSystem s_instance;
    public static ClutterSystem instance => s_instance;
    public int m_resets;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void ClearAll() => m_resets++;
    public void ResetGrass(Vector3 center, float radius) => m_resets++;
    // Passes that rebuilt the grass set around the player.
    public int m_passes;
    private void LateUpdate() => m_passes++;
}

public static class Settings
{
    public static bool ReduceFlashingLights;
}

public static class GraphicsSettingsManager
{
    public static event Action GraphicsSettingsChanged;

    public static void RaiseChanged() => GraphicsSettingsChanged?.Invoke();
}
