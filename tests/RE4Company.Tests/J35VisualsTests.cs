// Besides the J35 tests, this file holds a stand-in for the optional ModelReplacementAPI plug-in (namespace ModelReplacement): the three types the plug-in looks up by name.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using RE4Company.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ModelReplacement
{
    /// <summary>The parts of the optional ModelReplacementAPI plug-in that the mod looks up by name.</summary>
    public enum ViewState { None, FirstPerson, ThirdPerson }

    public class BodyReplacementBase : MonoBehaviour { }

    public class ViewStateManager : MonoBehaviour
    {
        public PlayerControllerB controller = null!;
        /// <summary>
        /// NoInlining keeps each call a real call into this method, so a change made to the method
        /// at run time reaches its callers. The body returns FirstPerson, yet
        /// J35_ModelReplacementViewIsThirdPersonOnlyInOutfitMode expects ThirdPerson from it in
        /// outfit mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public ViewState GetViewState() => ViewState.FirstPerson;
    }
}

namespace RE4Company.Tests
{
    /// <summary>What J35 needs from the game: bodies with the employee skeleton (corpses, Masked).</summary>
    static class J35Scene
    {
        /// <summary>
        /// Seventeen bone names of the employee skeleton. Body with skeleton false keeps only the
        /// first three (spine, spine.001, spine.003), and the Masked test expects such a body to be
        /// refused.
        /// </summary>
        static readonly string[] Bones = { "spine", "spine.001", "spine.003", "spine.003.001", "spine.004", "arm.R_upper", "arm.R_lower",
            "hand.R", "arm.L_upper", "arm.L_lower", "hand.L", "thigh.R", "shin.R", "foot.R", "thigh.L", "shin.L", "foot.L" };

        /// <summary>A body carrying the employee mesh, as the game's ragdoll and Masked prefabs do.</summary>
        public static T Body<T>(string name, bool skeleton = true) where T : Component
        {
            // The root carries the requested component T, so the test gets back the owner (a
            // player or a Masked) rather than the GameObject.
            var root = new GameObject(name);
            var owner = root.AddComponent<T>();
            // The mesh sits on a child named LOD1, so callers reach it through
            // GetComponentInChildren, as the tests do.
            var skin = new GameObject("LOD1").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(root.transform, false);
            // An empty mesh is enough to make sharedMesh non-null. The tests check only renderer
            // flags and bone names on this body.
            skin.sharedMesh = new Mesh();
            // Every bone is a new GameObject parented directly under the root, so the list is flat
            // rather than a chain. Its order follows Bones.
            skin.bones = (skeleton ? Bones : Bones.Take(3)).Select(n => { var t = new GameObject(n).transform; t.SetParent(root.transform, false); return t; }).ToArray();
            // The first bone, spine, serves as the root bone in both the full and the three-bone
            // skeleton.
            skin.rootBone = skin.bones[0];
            return owner;
        }

        /// <summary>
        /// Cast&lt;Transform&gt; walks only the root's direct children. A suit body nested deeper
        /// is not found, and none yields null; the ! only quiets the nullability check.
        /// </summary>
        public static Transform Suit(Component owner) => owner.transform.Cast<Transform>().FirstOrDefault(t => t.name == "RE4 suit body: Leon")!;

        /// <summary>
        /// The first playable character's suit is the one the tests treat as Leon. Index 1 is used
        /// for Ada.
        /// </summary>
        public static int LeonSuit => PlayableCharacters.All[0].SuitId;

        /// <summary>The clip the avatar's original motion is playing.</summary>
        public static string Playing(GameObject avatar)
        {
            // Reflection reads Re4Rig's private field original. If the field is missing, GetField
            // yields null and GetValue throws NullReferenceException, which fails the test.
            var motion = typeof(Re4Rig).GetField("original", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(avatar.GetComponent<Re4Rig>())!;
            // The second private read takes OriginalMotion.playing, the clip name that the callers
            // match by suffix (_idle, _run, _crouch).
            return (string)typeof(OriginalMotion).GetField("playing", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(motion)!;
        }
    }

    /// <summary>J35: original-game models, first-person weapon, corpses, Masked and ModelReplacementAPI.</summary>
    public class J35VisualsTests
    {
        /// <summary>
        /// The test runs one session in order: avatar placement, motion clips, first-person
        /// drawing, and finally the corpse. Each step depends on the state the step before it
        /// leaves.
        /// </summary>
        [Fact]
        public void J35_LeonIsDrawnAsTheOriginalModelInBothViewsAndOnHisCorpse()
        {
            var host = new GameHost();
            host.LoadPlugin(); host.BuildScene();
            try
            {
                // The player is turned 30° so the avatar's heading can be checked below. It is
                // expected at 30 + 180 = 210°, facing the other way from the player's transform.
                host.Player.transform.rotation = Quaternion.Euler(0, 30, 0);
                host.Frames(3);
                var avatar = GameObject.Find("Original RE4 Leon");
                Assert.True(avatar.activeSelf && avatar.GetComponent<Re4Rig>() != null);
                Assert.Equal(210, avatar.transform.rotation.eulerAngles.y, 2);
                Assert.True(avatar.transform.Find("RE4 handgun").gameObject.activeSelf);
                // The game's own body and arm models stay in place but are kept from drawing with
                // forceRenderingOff.
                Assert.True(host.Player.thisPlayerModel.forceRenderingOff && host.Player.thisPlayerModelArms.forceRenderingOff);
                // AlwaysAnimate keeps the game's animator running even though its renderers are
                // off.
                Assert.Equal(AnimatorCullingMode.AlwaysAnimate, host.Player.playerBodyAnimator.cullingMode);

                // Standing he idles and runs; LeftCtrl crouches him and LeftCtrl again stands him up.
                Assert.EndsWith("_idle", J35Scene.Playing(avatar));
                // W is held for 20 frames so the motion has time to reach the run clip.
                for (int i = 0; i < 20; i++) host.Frame("W");
                Assert.EndsWith("_run", J35Scene.Playing(avatar));
                // LeftCtrl toggles the crouch. Thirty frames let the clip change before it is
                // read.
                host.Frame("LeftCtrl"); host.Frames(30);
                Assert.EndsWith("_crouch", J35Scene.Playing(avatar));
                host.Frame("LeftCtrl"); host.Frames(30);
                Assert.EndsWith("_idle", J35Scene.Playing(avatar));

                // First person: the held weapon is drawn for the gameplay camera only, the body not at all.
                host.Frame("F5"); host.Frame();
                // The held handgun hangs under the camera, beneath a child named "RE4 invisible
                // first-person motion driver".
                var gun = host.Player.gameplayCamera.transform.Find("RE4 invisible first-person motion driver/RE4 handgun").GetComponentInChildren<Renderer>();
                bool gunDrawn = false, bodyDrawn = true;
                // beginCameraRendering fires once per camera before it draws. The handler records
                // state only for the gameplay camera, capturing what that camera actually sees.
                Action<ScriptableRenderContext, Camera> drawing = (_, eye) => { if (eye != host.Player.gameplayCamera) return; gunDrawn = !gun.forceRenderingOff; bodyDrawn = avatar.GetComponentsInChildren<Renderer>().Any(r => !r.forceRenderingOff); };
                RenderPipelineManager.beginCameraRendering += drawing;
                host.Frame();
                RenderPipelineManager.beginCameraRendering -= drawing;
                Assert.True(gunDrawn);
                Assert.False(bodyDrawn);
                // Outside that camera's render the gun is hidden again, so other cameras never
                // draw it.
                Assert.True(gun.forceRenderingOff);
                var arms = host.Player.gameplayCamera.transform.Find("RE4 native first-person arms");
                // Ten finger bones are counted. A name like finger3.R counts, and its .001 child
                // is left out.
                Assert.Equal(10, arms.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("finger") && !t.name.EndsWith(".001")));
                Assert.DoesNotContain(host.Log, l => l.Contains("Native first-person arms unavailable"));
                // LeftCtrl crouches here and LeftCtrl again stands him back up, so the death below
                // happens standing.
                host.Frame("LeftCtrl"); host.Frame();   // crouched, the weapon and arms stay
                Assert.True(arms != null && arms.gameObject.activeInHierarchy && gun.gameObject.activeInHierarchy);
                host.Frame("LeftCtrl");

                // The corpse the game spawns wears the original body.
                host.Player.KillPlayer(Vector3.zero);
                // KillPlayer sets deadBody. The following frame gives the plug-in a chance to
                // dress the corpse.
                var corpse = host.Player.deadBody;
                host.Frame();
                Assert.NotNull(J35Scene.Suit(corpse));
                // The corpse's own mesh is hidden, so only the suit body shows.
                Assert.True(corpse.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void J35_APeerInTheAdaSuitIsShownAsAdaAndLeavesAdasBodyOnItsCorpse()
        {
            var host = GameHost.Start();
            try
            {
                // The peer is assembled by hand: it counts as a controlled player with client id
                // 1, is placed 3 m aside, and gets its own animator.
                var peer = J35Scene.Body<PlayerControllerB>("Peer");
                peer.thisPlayerModel = peer.GetComponentInChildren<SkinnedMeshRenderer>();
                peer.isPlayerControlled = true; peer.actualClientId = 1; peer.playerClientId = 1; peer.health = 100;
                peer.thisPlayerBody = peer.transform; peer.transform.position = new Vector3(3, 0, 0);
                peer.playerBodyAnimator = peer.gameObject.AddComponent<Animator>();
                // The peer is listed among allPlayerScripts so that a scan of the round's players
                // finds it.
                host.Round.allPlayerScripts = new[] { host.Player, peer };
                host.Frames(3);
                UnlockableSuit.SwitchSuitForPlayer(peer, PlayableCharacters.All[1].SuitId);   // the peer took Ada from the rack
                host.Frames(2);
                // Ada's avatar is expected at the scene root, not parented under the peer, and
                // active.
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<Re4Rig>(), r => r.name == "Original RE4 Ada" && r.transform.parent == null && r.gameObject.activeSelf);
                peer.KillPlayer(Vector3.zero);
                host.Frames(2);
                // Single requires exactly one Ada suit body among the corpse's direct children, so
                // a duplicate would fail the test.
                var body = peer.deadBody.transform.Cast<Transform>().Single(t => t.name == "RE4 suit body: Ada");
                Assert.NotNull(body.GetComponent<Re4Rig>());
                Assert.True(peer.deadBody.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
                // Any logged line starting with "[Error" fails the test.
                Assert.DoesNotContain(host.Log, l => l.StartsWith("[Error"));
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void J35_InOutfitModeFirstPersonAimingDrawsThePlayersOwnArmsWithTheFingersOnTheGun()
        {
            var host = GameHost.Start();
            try
            {
                host.TakeSuit();
                // F6 turns on outfit mode and F5 switches to first person. Two more frames let
                // both settle before the arms are looked up.
                host.Frame("F6"); host.Frame("F5"); host.Frames(2);
                Assert.True(OutfitMode.Enabled(host.Player));
                var arms = host.Player.gameplayCamera.transform.Find("RE4 native first-person arms");
                var skin = arms.GetComponentInChildren<SkinnedMeshRenderer>();
                // finger3.R is the bone whose turn shows the grip.
                var finger = skin.bones.First(b => b.name == "finger3.R");
                bool armsDrawn = false;
                Action<ScriptableRenderContext, Camera> drawing = (_, eye) => { if (eye == host.Player.gameplayCamera) armsDrawn = !skin.forceRenderingOff; };
                RenderPipelineManager.beginCameraRendering += drawing;
                // Aim is held across two frames while the handler watches the gameplay camera's
                // render.
                host.Frame("MouseRight"); host.Frame("MouseRight");
                RenderPipelineManager.beginCameraRendering -= drawing;
                Assert.True(armsDrawn);
                // More than 30° from identity means the finger is curled onto the grip.
                Assert.True(Quaternion.Angle(Quaternion.identity, finger.localRotation) > 30);   // curled on the grip; the body's bones rest unturned
                // Six triangle indices make two triangles, one per hand, so only the hands' part
                // of the mesh is used.
                Assert.Equal(6, skin.sharedMesh.triangles.Length);   // both hands' triangles, not the body's
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void J35_MaskedWearsTheSuitItTookAndAvatarsCanBeTurnedOff()
        {
            var host = new GameHost();
            host.LoadPlugin(); host.BuildScene();
            // A RoundManager instance is created by hand because Masked bodies are registered
            // through its SpawnedEnemies list. It is nulled again in finally.
            RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
            try
            {
                host.Frames(3);
                var masked = J35Scene.Body<MaskedPlayerEnemy>("MaskedPlayerEnemy");
                // The Masked is registered among the spawned enemies before its suit is set.
                RoundManager.Instance.SpawnedEnemies.Add(masked);
                masked.SetSuit(J35Scene.LeonSuit);
                host.Frame();
                Assert.NotNull(J35Scene.Suit(masked));
                // Suit 0 takes the Leon look away. The suit body is removed and the native mesh
                // draws again.
                masked.SetSuit(0);
                host.Frame();
                Assert.Null(J35Scene.Suit(masked));
                Assert.False(masked.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);

                // A body without the employee skeleton keeps its own look, and says so once.
                var odd = J35Scene.Body<MaskedPlayerEnemy>("OddMasked", skeleton: false);
                // The three-bone body is registered and dressed like the first one, but with too
                // few bones to be supported.
                RoundManager.Instance.SpawnedEnemies.Add(odd);
                odd.SetSuit(J35Scene.LeonSuit);
                // Two frames pass, and the assertion below still expects the message exactly once
                // over both.
                host.Frames(2);
                Assert.Null(J35Scene.Suit(odd));
                Assert.Single(host.Log, l => l.Contains("RE4 suit body has no supported native skeleton yet: OddMasked; will retry twice, then keep the native body."));

                // With the Leon avatars option off the player's own model comes back.
                Plugin.LeonAvatars.Value = false;
                // One frame after the option is switched off is enough for the avatars to go.
                host.Frame();
                // Objects under an UnlockableSuit are excluded from the check, so only the player
                // avatars must be gone.
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "Original RE4 Leon" && g.GetComponentInParent<UnlockableSuit>() == null);
                Assert.False(host.Player.thisPlayerModel.forceRenderingOff);
            }
            finally { Plugin.LeonAvatars.Value = true; host.Quit(); RoundManager.Instance = null!; }
        }

        /// <summary>
        /// View state is checked in three phases: before any suit, in outfit mode, and after F5.
        /// </summary>
        [Fact]
        public void J35_ModelReplacementViewIsThirdPersonOnlyInOutfitMode()
        {
            var host = new GameHost();
            host.LoadPlugin(); host.BuildScene();
            try
            {
                // The integration message is logged while the plug-in loads, before any
                // ViewStateManager exists.
                Assert.Contains(host.Log, l => l.Contains("Optional ModelReplacementAPI view-state and avatar integration enabled."));
                // The view manager is put on the player and pointed at it, so GetViewState answers
                // for the host player.
                var view = host.Player.gameObject.AddComponent<ModelReplacement.ViewStateManager>();
                view.controller = host.Player;
                host.Frames(3);
                Assert.Equal(ModelReplacement.ViewState.FirstPerson, view.GetViewState());
                host.TakeSuit();
                host.Frames(2); host.Frame("F6"); host.Frame();
                Assert.True(OutfitMode.Enabled(host.Player));
                Assert.Equal(ModelReplacement.ViewState.ThirdPerson, view.GetViewState());
                // F5 switches to first person, and GetViewState follows it back to FirstPerson
                // within the same frame.
                host.Frame("F5");
                Assert.Equal(ModelReplacement.ViewState.FirstPerson, view.GetViewState());
            }
            finally { host.Quit(); }
        }
    }
}
