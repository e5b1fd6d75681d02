/*
 * Drives knife and kick melee through the GameHost harness and checks enemy HP, knife durability,
 * presentation actions and notices. Each test loads the plugin, builds the scene, lands an enemy
 * with J05Level.Land and steps frames with key names. A left click without aiming swings the knife
 * returned by KnifeRules.Active. Q kicks only when an opening such as a clinging snare flea
 * exists. Knife choice goes through Session "knifeequip" requests keyed by CaseId. Every test
 * quits the level in finally, so a failed assertion still tears the host down.
 */
using System.Linq;
using RE4Company.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J6: knife and kick melee, knife selection.</summary>
public class J06MeleeTests
{
    [Fact]
    public void KnifeSlashHitsTheEnemyAheadAndWearsTheKnife()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            // The enemy is landed with 1.5 as the float argument; the third test later moves it to
            // z = 6 to make the swing miss.
            var enemy = J05Level.Land(host, 1.5f);
            host.Frames(3);
            var knife = KnifeRules.Active(Controller.Instance!.State)!;
            Assert.Equal(KnifeRules.Combat, knife.Kind);      // the starter knife
            host.Frame("MouseLeft");                         // not aiming: knife
            Assert.Equal("knife", Presentation.Get(0).Action);
            // The slash is delayed, so right after the press the presentation already says "knife"
            // while HP is still 20.
            Assert.Equal(20, enemy.enemyHP);                 // the slash lands 0.22 s later
            host.Frames(15);
            Assert.Equal(19, enemy.enemyHP);
            // The starter knife begins at 100, so one landed hit at a wear of 3 leaves 97.
            Assert.Equal(97, knife.KnifeDurability);         // combat knife wears 3 a hit
        }
        finally { J05Level.Quit(host); }
    }

    [Fact]
    public void KickNeedsAnOpeningAndLandsOnAClingingSnareFlea()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var enemy = J05Level.Land(host, 1.5f);
            host.Frames(3);
            var c = Controller.Instance!;
            // Nothing staggers or clings yet, so Q is ignored: after 20 frames HP is still 20 and
            // no kick plays.
            host.Frame("Q");                                 // no stagger: no prompt, no kick
            host.Frames(20);
            Assert.Equal(20, enemy.enemyHP);
            Assert.NotEqual("kick", Presentation.Get(0).Action);
            var body = new GameObject("SnareFlea");
            body.AddComponent<NetworkObject>().Spawn();
            var flea = body.AddComponent<CentipedeAI>();
            flea.enemyType = ScriptableObject.CreateInstance<EnemyType>(); flea.enemyHP = 3;
            // Setting clingingToPlayer is the opening; one frame later StatusHud resolves the kick
            // prompt.
            flea.clingingToPlayer = host.Player;
            RoundManager.Instance.SpawnedEnemies.Add(flea);
            host.Frame();
            Assert.Equal(KickAction.Prompt, StatusHud.ResolvePrompt(host.Player, c));
            host.Frame("Q");
            Assert.Equal("kick", Presentation.Get(0).Action);
            host.Frames(10);
            Assert.Equal(3, flea.enemyHP);                   // lands 0.3 s after the press
            host.Frames(10);
            Assert.Equal(2, flea.enemyHP);
            // The kick struck only the flea (3 to 2); the landed enemy ahead keeps all 20 HP.
            Assert.Equal(20, enemy.enemyHP);
        }
        finally { J05Level.Quit(host); }
    }

    [Fact]
    public void SelectedKnifeSwingsWearsOutAndRefusalsAnswer()
    {
        var host = new GameHost();
        host.LoadPlugin(); host.BuildScene();
        try
        {
            var enemy = J05Level.Land(host, 1.5f);
            host.Frames(3);
            var c = Controller.Instance!;
            var state = J05Level.Host;
            var combat = KnifeRules.Active(state)!;
            Assert.True(state.Add(KnifeRules.Hatchet, 1));
            var hatchet = state.Items.Last(KnifeRules.Is);
            // Hatchet durability 5 minus a wear of 5 is 0 after one hit, which breaks it.
            hatchet.KnifeDurability = 5;                     // one hit left (wear 5)
            Session.Request("knifeequip", 0, default, hatchet.CaseId);
            host.Frame();
            Assert.Equal(hatchet.CaseId, c.State.KnifeId);
            host.Frame("MouseLeft");
            host.Frames(45);                                 // past the 0.7 s swing interval
            Assert.Equal(19, enemy.enemyHP);
            Assert.DoesNotContain(hatchet, c.State.Items);   // broken disposable tool leaves the case
            Assert.Equal(combat.CaseId, c.State.KnifeId);    // the next usable knife takes over
            // With the combat knife at 0, no case knife is usable, so the click only sets the
            // refusal notice and HP stays 19.
            combat.KnifeDurability = 0;
            host.Frame("MouseLeft");
            Assert.Equal("No usable knife — repair it at the Merchant", c.Notice);
            Assert.Equal(19, enemy.enemyHP);
            Assert.True(state.Add(KnifeRules.Fighting, 1));
            var fighting = state.Items.Last(KnifeRules.Is);
            host.Frames(2);
            Session.Request("knifeequip", 0, default, fighting.CaseId);
            Assert.Equal(fighting.CaseId, c.State.KnifeId);
            host.Frames(2);
            // The broken combat knife's request is ignored and the fighting knife stays selected.
            Session.Request("knifeequip", 0, default, combat.CaseId);   // broken: not selectable
            Assert.Equal(fighting.CaseId, c.State.KnifeId);
            enemy.transform.position = new Vector3(0, 0, 6); // out of reach
            host.Frames(2);
            host.Frame("MouseLeft");
            host.Frames(30);
            Assert.Equal("Knife missed", c.Notice);
            // A miss costs no wear: the fighting knife stays at 100.
            Assert.Equal(100, fighting.KnifeDurability);
        }
        finally { J05Level.Quit(host); }
    }
}
