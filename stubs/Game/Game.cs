// Stand-in for the game's run state: the game manager and its flags, the leaderboard and
// achievement switches, the world loader. Each class does its plain job.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Run state is kept in statics: the game manager registers itself as gMan on Awake, and the
/// gamemode getters return null without one. A flag lives either in the manager's per-run list or,
/// when saved or with no manager, in the save data. Setting a flag removes one copy before adding,
/// so repeated sets don't pile up.
/// </summary>
public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public M_Gamemode gamemode;
    public M_Gamemode baseGamemode;
    public bool isPaused;
    public bool reviving;
    public List<GameEntity> gameEntityPrefabs = new List<GameEntity>();
    public List<string> runFlags = new List<string>();

    void Awake() { gMan = this; }

    public static M_Gamemode GetCurrentGamemode() => gMan != null ? gMan.gamemode : null;
    public static M_Gamemode GetBaseGamemode() => gMan != null ? (gMan.baseGamemode ?? gMan.gamemode) : null;
    public static bool isDead() { ENT_Player p = ENT_Player.GetPlayer(); return p != null && p.dead; }

    /// <summary>A run flag, or (unless runOnly) a flag kept in the save data.</summary>
    public static bool HasActiveFlag(string name, bool runOnly)
    {
        if (gMan != null && gMan.runFlags.Contains(name)) return true;
        return !runOnly && StatManager.saveData.flags.Contains(name);
    }

    /// <summary>Sets or clears a flag for this run, or in the save data when saved is true.</summary>
    public static void SetGameFlag(string name, bool state, string data, bool saved, bool notify)
    {
        List<string> list = saved || gMan == null ? StatManager.saveData.flags : gMan.runFlags;
        list.Remove(name);
        if (state) list.Add(name);
    }

    public bool IsHardmode() { M_Gamemode m = GetCurrentGamemode(); return m != null && m.IsHardMode(); }
    public bool AreAchievementsAllowed() => true;
    public bool IsReviving() => reviving;

    public void TeleportPlayer(Vector3 position)
    {
        ENT_Player p = ENT_Player.GetPlayer();
        if (p != null) p.transform.position = position;
    }
}

public class CL_Leaderboard
{
    public static class WK_Leaderboard_Core { public static bool disableLeaderboards; }
}

public static class CL_AchievementManager
{
    public static readonly List<string> achieved = new List<string>();
    public static void SetAchievementValue(string name, bool value)
    {
        achieved.Remove(name);
        if (value) achieved.Add(name);
    }
}

public static class WorldLoader
{
    /// <summary>The current level's object, where spawned things are parented.</summary>
    public static Transform GetCurrentLevelParentRoot() => CL_EventManager.currentLevel != null ? CL_EventManager.currentLevel.transform : null;
}

public class Clickable : MonoBehaviour
{
    public class InteractionInfo { }
}

public class CL_Button : Clickable
{
    public bool hasBeenPressed;
    public void Interact() { hasBeenPressed = true; }
    public void Interact(InteractionInfo info) { Interact(); }
}

public class CL_HoldButton : Clickable
{
    public float holdTime = 1f;
    public float heldFor;
    public bool holding;
    public bool hasFinished;

    void Update()
    {
        if (!holding || hasFinished) return;
        heldFor += Time.deltaTime;
        if (heldFor >= holdTime) hasFinished = true;
    }
}

public class UT_ChamberLoader : MonoBehaviour
{
    public bool left;
    public void LeaveChamber() { left = true; }
}

public class UT_BranchGenerator : MonoBehaviour
{
    public M_Level currentLevel;
    public void MovePlayerIntoBranch()
    {
        ENT_Player p = ENT_Player.GetPlayer();
        if (p != null) p.transform.position = transform.position;
    }
}

public class UT_Hunter_Controller : MonoBehaviour
{
    public DEN_Hunter hunterPrefab;
}

public class PerkModule_InjuryController
{
    public class InjuryType
    {
        public string name;
        public string GetInjury() => name;
    }
}
