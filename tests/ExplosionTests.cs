using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using myfpsmodd;
using UnityEngine;
using Xunit;

public class ExplosionTests : GameTest
{
    // the same scene each time: two units, one of the explosion's own team, a dead one, and a
    // barrel whose breaking sets off a second explosion next to a fifth unit
    string explode(bool rewrite, out Rigidbody[] rigs)
    {
        Set(ModConfig.explosionRewrite, rewrite);
        // the barrel comes first, so the outer explosion breaks it before it reaches the units
        GameObject barrel = Make("Barrel", new Vector3(0f, 0.5f, 32f), typeof(Rigidbody), typeof(BoxCollider), typeof(Damagable));
        Unit[] units = { Unit(new Vector3(0f, 0f, 30f)), Unit(new Vector3(1.5f, 0f, 31f)), Unit(new Vector3(-1.5f, 0f, 30f), 1), Unit(new Vector3(0f, 0f, 28.5f)), Unit(new Vector3(0f, 0f, 40f)) };
        Explosion second = Make("Boom2", new Vector3(0f, 1f, 39f), typeof(Explosion)).GetComponent<Explosion>();
        Explosion boom = Make("Boom", new Vector3(0f, 1f, 30f), typeof(Explosion)).GetComponent<Explosion>();
        Damagable[] damagables = units.Select(u => u.gameObject.AddComponent<Damagable>()).Append(barrel.GetComponent<Damagable>()).ToArray();
        barrel.GetComponent<Damagable>().health = 10f;
        barrel.GetComponent<Damagable>().breakExplosion = second;
        boom.radius = 4f;
        boom.team = 1;
        boom.ignoreTeam = true;
        Host.Frame();
        units[3].GetComponent<HealthHandler>().Die(null);

        rigs = units.SelectMany(u => u.GetComponentsInChildren<Rigidbody>()).Append(barrel.GetComponent<Rigidbody>()).ToArray();
        Vector3[] before = rigs.Select(x => x.velocity).ToArray();
        boom.Explode();
        return string.Join(" | ", rigs.Select((x, i) => r(x.velocity - before[i]))
            .Concat(damagables.Select(d => d.health.ToString("R")))
            .Concat(new[] { string.Join(",", boom.checkedDamagables.Select(d => System.Array.IndexOf(damagables, d))), string.Join(",", second.checkedDamagables.Select(d => System.Array.IndexOf(damagables, d))) }));
    }

    [Fact]
    public void TheRewriteGivesTheGamesPushesDamageAndAchievementListWithLimbLookupsKept()
    {
        string game = explode(false, out _);
        Clear();
        string rewrite = explode(true, out Rigidbody[] rigs);
        Assert.Equal(game, rewrite);
        Assert.EndsWith("| 50 | 50 | 100 | 100 | 50 | -40 | 5,0,1 | 4", rewrite);

        // the rewrite ran: it remembered the limbs it touched
        object memory = AccessTools.Field(typeof(ExplosionRewrite), "limbs").GetValue(null);
        var tryget = memory.GetType().GetMethod("TryGetValue");
        Assert.True((bool)tryget.Invoke(memory, new object[] { rigs[0], null }));

        // colliders that fill the buffer send the blast to the game's method, which reaches the
        // unit past them, and the buffer is cleared
        Clear();
        for (int i = 0; i < 2048; i++) Make("Rock", new Vector3(0f, 0f, 30f), typeof(BoxCollider));
        Damagable past = Unit(new Vector3(0f, 0f, 30f)).gameObject.AddComponent<Damagable>();
        Make("Boom", new Vector3(0f, 1f, 30f), typeof(Explosion)).GetComponent<Explosion>().Explode();
        Assert.Equal(50f, past.health);
        Assert.All((Collider[])AccessTools.Field(typeof(ExplosionRewrite), "buffer").GetValue(null), Assert.Null);
    }
}
