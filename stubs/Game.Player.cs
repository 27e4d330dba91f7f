// Stand-in for the game's player, characters, skills, HUD and UI panels (a plain stand-in). The
// HUD prints its messages; each UI panel is closed until the host or a test opens it.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Player : Character
{
    public static Player m_localPlayer;

    public float m_health = 100f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public ItemDrop.ItemData m_currentWeapon;
    public readonly Inventory m_inventory = new Inventory();
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();

    public bool IsDead() => m_health <= 0f;

    public ItemDrop.ItemData GetCurrentWeapon() => m_currentWeapon;

    public Inventory GetInventory() => m_inventory;

    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? default;

    /// <summary>The skill's level (0 to 100) as a factor from 0 to 1.</summary>
    public float GetSkillFactor(Skills.SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);

    public float GetSkillLevel(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? level : 0f;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skillLevels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + value);
    }

    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;

    public float GetMaxStamina() => m_maxStamina;

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
    }

    /// <summary>Shows the message on the HUD: printed, with where on the screen it stands.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        System.Console.WriteLine($"[HUD {type}] {msg}");
    }
}

public class Inventory
{
    /// <summary>Set when an equipped damaging item was spawned with cheats.</summary>
    public bool m_cheatedDamagingItemEquipped;

    public bool CheatedDamagingItemEquipped() => m_cheatedDamagingItemEquipped;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Pickaxes,
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public interface Hoverable
{
    string GetHoverName();
}

/// <summary>The game's plain hover label: the name shown when the player looks at the object.</summary>
public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = string.Empty;

    public string GetHoverName() => m_text;
}

// Markers: built pieces, trees and sea creatures.
public class Piece : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}

public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class Leviathan : MonoBehaviour
{
}

// UI panels whose openness the toggle key checks: each is closed until set.
public static class Minimap
{
    public static bool m_open;

    public static bool IsOpen() => m_open;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Chat
{
    public static Chat instance;

    public bool m_hasFocus;

    public bool HasFocus() => m_hasFocus;
}

public class TextViewer
{
    public static TextViewer instance;

    public bool m_visible;

    public bool IsVisible() => m_visible;
}
