// Stand-in for the game's world objects: handholds, movers, hazards, explosions and vendors, with
// the fields the plugins scale by name (non-zero defaults).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mostly public tuning fields. A handhold gathers the HandholdModule components on its object at
/// Awake, and GenerateOptions tops up the buttons with available ones until their count reaches the
/// purchase count.
/// </summary>
public class HandholdModule : MonoBehaviour { }
public class HandholdModule_Timer : HandholdModule { public bool onlyRunWhenHolding = true; public float timer = 4f; }

/// <summary>A handhold runs the module components on its object.</summary>
public class CL_Handhold : MonoBehaviour
{
    public List<HandholdModule> modules = new List<HandholdModule>();
    void Awake() { modules.AddRange(GetComponents<HandholdModule>()); }
}
public class CL_Handhold_Breakable : CL_Handhold { public float maxHoldTime = 3f; }

public class UT_PathMover : MonoBehaviour
{
    public class PathPoint { public Vector3 position; public float waitTime = 1f; }
    public float speed = 2f, startWait = 1f;
    public List<PathPoint> pathPoints = new List<PathPoint>();
}

public class UT_Platform : MonoBehaviour { public float moveSpeed = 2f; }
public class UT_Spin : MonoBehaviour { public float rotate = 45f; }
public class UT_ForceZone : MonoBehaviour { public float forceMult = 1f; }
public class UT_Timer : MonoBehaviour { public float time = 3f, startDelay = 1f; }
public class UT_RandomTimer : MonoBehaviour { public float randomMin = 2f, randomMax = 4f; }
public class UT_Fire : MonoBehaviour { public float fireTime = 2f; }
public class UT_Explosion : MonoBehaviour { public float maxDistance = 5f, damageMult = 1f; }

public class ENV_Vendor_Disk : MonoBehaviour { public Item_Object purchaseObject; public int cost = 10; }
public class ENV_Vendor_Event : MonoBehaviour { public int cost = 10; }

public class ENV_VendingMachine : MonoBehaviour
{
    public class Purchase { public Item_Object itemObject; public int price = 5; }
    public class VendingButton { public bool available = true; }
    public List<Purchase> purchaseList = new List<Purchase>();
    public List<VendingButton> buttons = new List<VendingButton>();
    public int localSeed = 1;

    /// <summary>One button per purchase; a new button is available.</summary>
    public void GenerateOptions()
    {
        for (int i = buttons.Count; i < purchaseList.Count; i++) buttons.Add(new VendingButton());
        UpdateButtons();
    }

    public void UpdateButtons() { }
}
