/*
 * Blocks UI input with a reference count shared across all callers. The first Disable turns off
 * navigation events and every enabled pointer input module on the current event system. Only the
 * matching last Enable turns them back on. Disabled modules are kept in a static list, so only
 * those modules are re-enabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIDisableInput {

  public static void Disable() {
    // The post-increment means only the change from 0 to 1 acts; nested Disable calls just raise
    // the count.
    if (disableCount++ == 0)
      UpdateState(false);
  }

  public static void Enable(bool enable) {
    if (!enable) {
      Disable();
      return;
    }
    if (--disableCount == 0) {
      UpdateState(true);
    } else if (disableCount < 0) {
      Debug.LogWarning("Warning UIDisableInput.Enable called more than Disable");
    }
  }

  static void UpdateState(bool enabled) {
    for (int i = 0; i < disabled.Count; i++) {
      if (disabled[i])
        disabled[i].enabled = true;
    }
    disabled.Clear();

    var mp = EventSystem.current;
    if (mp == null)
      return;

    mp.sendNavigationEvents = enabled;
    if (!enabled) {
      PointerInputModule[] inputModules = mp.GetComponents<PointerInputModule>();
      if (inputModules != null) {
        for (int i = 0; i < inputModules.Length; ++i) {
          PointerInputModule i0 = inputModules[i];
          if (i0.enabled) {
            i0.enabled = false;
            disabled.Add(i0);
          }
        }
      }
      mp.enabled = false;   // force UpdateModules to run before enabling mp.
      mp.enabled = true;
    }
  }

  static List<PointerInputModule> disabled = new List<PointerInputModule>();
  static int disableCount = 0;
}
