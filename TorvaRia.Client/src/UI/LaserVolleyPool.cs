/*
 * Creates hidden LaserVolley nodes under the given parent up front: four for each of six profiles,
 * in light and heavy variants. It then hands them out without allocating new ones. TryRent pops
 * from the stack for the requested kind. Return hides the beam, clears its mounts and pushes it
 * onto the stack chosen by the beam's own Profile and Heavy.
 */
using Godot;

namespace TorvaRia.Client.UI;

#nullable enable

/// <summary>
/// Fixed-size pool of hidden parallel laser beams, one stack per ammo profile and weight.
/// </summary>
internal sealed class LaserVolleyPool
{
    private const int CapacityPerProfile = 4;
    /// <summary>
    /// Twelve stacks, one for each of six profiles times light or heavy, addressed through Index.
    /// </summary>
    private readonly System.Collections.Generic.Stack<LaserVolley>[] _free = new System.Collections.Generic.Stack<LaserVolley>[12];

    public LaserVolleyPool(Node3D parent, LaserImpactEffects? impacts = null)
    {
        for (int pi = 0; pi < 6; pi++)
        {
            var profile = (LaserAmmoProfile)pi;
            for (int heavy = 0; heavy < 2; heavy++)
            {
                bool isHeavy = heavy == 1;
                int idx = Index(profile, isHeavy);
                _free[idx] = new System.Collections.Generic.Stack<LaserVolley>(CapacityPerProfile);
                for (int i = 0; i < CapacityPerProfile; i++)
                {
                    var v = new LaserVolley(profile, 4, isHeavy)
                    {
                        Name = $"PooledLaser_{idx}_{i}",
                        Visible = false,
                        Impacts = impacts
                    };
                    parent.AddChild(v);
                    _free[idx].Push(v);
                }
            }
        }
    }

    /// <summary>
    /// Example: profile 3 heavy gives 3*2+1 = 7; only profiles 0 to 5 fit the twelve slots.
    /// </summary>
    private static int Index(LaserAmmoProfile profile, bool heavy) => (int)profile * 2 + (heavy ? 1 : 0);

    public bool TryRent(LaserAmmoProfile profile, out LaserVolley? beam) => TryRent(profile, false, out beam);

    public bool TryRent(LaserAmmoProfile profile, bool heavy, out LaserVolley? beam)
    {
        var st = _free[Index(profile, heavy)];
        // An empty stack means all four beams of this kind are rented; no extra beam is created.
        if (st.Count == 0)
        {
            beam = null;
            return false;
        }

        beam = st.Pop();
        return true;
    }

    public void Return(LaserVolley beam)
    {
        beam.Visible = false;
        // Mount references are dropped so a pooled beam holds nothing from its last use.
        beam.FixedMount = null;
        beam.MuzzleMount = null;
        _free[Index(beam.Profile, beam.Heavy)].Push(beam);
    }
}
