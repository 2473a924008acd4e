using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Melranex;
namespace EvlaRix {
public partial class Board3D : MonoBehaviour {
  /// <summary>
  /// Gives each shield of p a fixed slot (x = slot × 0.95), so the others stay in place when one
  /// leaves. The first shields are laid out centred left to right, e.g. 5 shields get −2..2; a
  /// shield added later takes the free slot nearest the centre (0, −1, 1, −2, 2, …).
  /// </summary>
  void AssignShieldSlots(Player p) {
    // Slots of cards that are no longer shields are given up.
    foreach (var c in shieldSlot.Keys.Where(k => k.Zone != Zone.Shield).ToList()) shieldSlot.Remove(c);
    var taken = new HashSet<int>();
    var fresh = new List<Card>();
    // A shield keeps its slot unless an earlier shield of p already holds that slot (a card that
    // changed sides).
    foreach (var c in p.Shields)
      if (!shieldSlot.TryGetValue(c, out int s) || !taken.Add(s)) fresh.Add(c);
    if (fresh.Count == 0) return;
    if (taken.Count == 0) {
      for (int i = 0; i < fresh.Count; i++) shieldSlot[fresh[i]] = i - fresh.Count / 2;
      return;
    }
    foreach (var c in fresh) {
      int s = 0;
      for (int k = 0; ; k++) {
        s = (k % 2 == 0 ? 1 : -1) * ((k + 1) / 2);
        if (!taken.Contains(s)) break;
      }
      taken.Add(s);
      shieldSlot[c] = s;
    }
  }
}
}
