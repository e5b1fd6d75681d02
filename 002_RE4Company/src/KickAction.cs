/*
 * Decides when a Leon-suited player can kick and what the kick prompt says. Active holds for a
 * living Leon whom native interactions don't block and who is escaping restraints or held in a
 * movement-locking pose. CanOffer applies the match-level blocks before CombatActionRules and the
 * Director decide. PromptVisible shows the prompt only on the RE4 HUD.
 */
using GameNetcodeStuff;
using ResidentEvil.API;

namespace RE4Company;

public static class KickAction
{
    public static string Prompt
    {
        get
        {
            return "[" + ModBindings.Label("Kick") + "] Kick";
        }
    }

    public static bool Active(PlayerControllerB player)
    {
        var pose = Presentation.Get(player.actualClientId);
        return !NativeInteractions.For(player).BlocksCombat
            && LeonSuit.IsLeon(player)
            && !player.isPlayerDead
            && (MercRestraints.Escaping(player.actualClientId)
                || CombatActionRules.MovementLocked(pose.Action, pose.Age, pose.Duration));
    }

    public static bool CanOffer(PlayerControllerB player)
    {
        var attached = NativeMelee.Attached(player);
        // Menus, chat, the terminal, ladders and losing control always block. Special-interact,
        // enemy and grab animations block only while no native melee object is attached.
        bool matchBlocked = NativeInteractions.For(player).BlocksCombat || !player.isPlayerControlled ||
                            player.inTerminalMenu || player.isTypingChat || player.isClimbingLadder ||
                            player.inSpecialMenu || player.quickMenuManager?.isMenuOpen == true ||
                            attached == null && (
                            player.inSpecialInteractAnimation || player.inAnimationWithEnemy ||
                            player.isGrabbingObjectAnimation);
        var pose = Presentation.Get(player.actualClientId);
        return CombatActionRules.CanKick(
            LeonSuit.IsLeon(player), !player.isPlayerDead, matchBlocked, pose.Acting,
            Director.Instance?.CanKick(player) == true);
    }

    public static bool PromptVisible(PlayerControllerB player, Controller controller)
    {
        // The HUD's resolved prompt must equal Prompt exactly, so any other prompt chosen for this
        // player hides the kick prompt.
        return Plugin.UseRE4HUD.Value && !controller.InputOverlay && CanOffer(player)
            && StatusHud.ResolvePrompt(player, controller) == Prompt;
    }
}
