/*
 * Draws a full-screen Unity canvas overlay with either an attache-case inventory grid (shown
 * beside a shared storage list when storage is open) or a merchant shop, plus treasure-wallet,
 * examine, split and combine overlays. Tick runs every frame. It closes everything when the
 * controller reports the menu shut, creates the canvas on first use, and animates a 0-to-15
 * open/close counter. It rebuilds the whole content tree only when a signature string of the
 * displayed state changes. Animate then places grid pieces each frame, and the input handlers run.
 * Inventory and shop changes are never made here directly: handlers send Session.Request commands
 * and clear stamp, so the next tick rebuilds from the state the controller reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ResidentEvil.API;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace RE4Company;

/// <summary>
/// Single live menu driver reachable through Instance. Almost every field is UI mode state that the
/// rebuild signature in TickCore reads, so a new display-affecting field must also be added to that
/// signature or the screen will not refresh.
/// </summary>
public sealed class NativeMenus
{
    /// <summary>
    /// Pitch of one treasure row: a 36-unit button plus spacing. It is also the scroll sensitivity,
    /// so one wheel notch moves one row.
    /// </summary>
    private const float TreasureRowHeight = 39f;
    /// <summary>
    /// Visible height of the treasure list viewport, about 5.7 rows of 39. The rows rect is never
    /// shorter than this, so the computed maximum scroll is never negative.
    /// </summary>
    private const float TreasureListHeight = 224f;
    /// <summary>
    /// Assigned by the constructor and cleared by Dispose; the static MedallionReward and every
    /// Button click callback reach the live menu through it.
    /// </summary>
    public static NativeMenus Instance;
    /// <summary>
    /// root is the persistent canvas kept across scenes; content is the per-build subtree that
    /// Build recreates and ReleaseContent destroys.
    /// </summary>
    private GameObject root;
    private GameObject content;
    /// <summary>
    /// Fallback EventSystem, created only when the game's own event system is missing or disabled,
    /// and deactivated whenever the menu closes.
    /// </summary>
    private GameObject ownedEvents;
    private CanvasScaler rootScaler;
    private CaseBackdrop rootBackdrop;
    private RectTransform stage;
    private RectTransform itemsRoot;
    private RectTransform storagePanel;
    /// <summary>
    /// CanvasGroup on the stage; TickCore drives its alpha and interactivity from frame.
    /// </summary>
    private CanvasGroup fade;
    private OriginalUi background;
    private OriginalUi heading;
    private OriginalUi currency;
    private OriginalUi shopFrame;
    private OriginalUi shopList;
    private OriginalUi shopDetail;
    private RectTransform shopRows;
    private CaseModel caseModel;
    /// <summary>
    /// wasOpen and lastCase detect a fresh open or a switch between case and shop, either of which
    /// resets selection and modes.
    /// </summary>
    private bool wasOpen;
    private bool lastCase;
    /// <summary>
    /// Open progress from 0 to 15, moved at 30 units per second, so a full open or close takes half
    /// a second; input is accepted only from 12.
    /// </summary>
    private float frame;
    /// <summary>
    /// Grows without bound while a shop page is shown; OpenPage resets it and the shop layouts
    /// clamp it when sampling.
    /// </summary>
    private float pageFrame;
    /// <summary>
    /// Signature of the last built content; assigning an empty string forces a rebuild on the next
    /// tick.
    /// </summary>
    private string stamp = "";
    /// <summary>
    /// Index into State.Items of the highlighted case item, or -1 for none.
    /// </summary>
    private int selected = -1;
    /// <summary>
    /// -1 is the page chooser, 0 the buy list, 1 the tune list and 2 the sell list, as Offers and
    /// Shop branch on it.
    /// </summary>
    private int shopPage = -1;
    /// <summary>
    /// shopItem is the selected offer index; scroll is the first of the five visible offer rows.
    /// </summary>
    private int shopItem;
    private int scroll;
    /// <summary>
    /// Index of the first of the six visible shared-storage entries.
    /// </summary>
    private int storageScroll;
    private bool commands;
    private bool confirm;
    private bool shortcuts;
    /// <summary>
    /// Amount taken off by a split, kept between 1 and the stack count minus 1 by SplitDialog.
    /// </summary>
    private int splitAmount;
    private string medallionReward = "";
    /// <summary>
    /// CaseId of the item whose command menu is open; TickCore uses it to find the item's index
    /// again after the item list changes.
    /// </summary>
    private string commandItemId = "";
    /// <summary>
    /// Each holds a CaseId, and an empty string means that mode is off: combine dialog, split
    /// dialog, or herb drag-to-combine.
    /// </summary>
    private string combineId = "", splitId = "", herbSourceId = "";
    /// <summary>
    /// Time.frameCount when herb dragging began, so the click that started it cannot also finish
    /// it.
    /// </summary>
    private int combineStartedFrame = -1;
    /// <summary>
    /// Cell rectangle of every drawn case item; Animate turns these into positions each frame while
    /// the case slides in.
    /// </summary>
    private readonly List<(RectTransform rect,int x,int y,int w,int h)> pieces = new();
    /// <summary>
    /// Reused raycast buffer so each click does not allocate a new list.
    /// </summary>
    private readonly List<UnityEngine.EventSystems.RaycastResult> pointerHits = new();
    private TextMeshProUGUI caseCaption, carryLabel;
    private TextMeshProUGUI dropFeedback;
    private string dropMessage = "";
    private float dropMessageUntil;
    /// <summary>
    /// Grid lines stored as cell-coordinate endpoints; Animate converts them to positions, lengths
    /// and rotations.
    /// </summary>
    private readonly List<(RectTransform rect,float xa,float ya,float xb,float yb)> grid = new();
    private readonly List<(InventoryImage mesh,CaseItem item)> itemMeshes = new();
    private InventoryImage shopPreview;
    private InventoryImage ghostImage;
    private InventoryImage lightIcon;
    private InventoryImage examineImage;
    private InventoryImage treasurePreview;
    private string examineKind = "";
    private ItemMesh examine;
    private float examineYaw;
    private float examinePitch = -8f;
    private TextMeshProUGUI lightCharge;
    private Image lightFill;
    private RectTransform commandBox;
    private RectTransform ghostRect;
    private RectTransform flashlightRect;
    private bool lightMenu;
    private bool movingFromLight;
    /// <summary>
    /// Clone of the item being carried. Its X, Y and Rotated follow the pointer while the real item
    /// stays where it is in State until the server accepts a move.
    /// </summary>
    private CaseItem moving;
    /// <summary>
    /// Index of the carried item in State.Items, or -1 when it came from the flashlight slot.
    /// </summary>
    private int movingIndex = -1;
    private int lastClicked = -1;
    /// <summary>
    /// Starts at -10 so the first click on the flashlight slot can never fall inside the 0.35 s
    /// double-click window.
    /// </summary>
    private float lightClicked = -10f;
    private float clickedAt;
    /// <summary>
    /// Unscaled time before which another placement click is ignored. DrawGhost also measures its 2
    /// s pending timeout from this value.
    /// </summary>
    private float placedAt;
    /// <summary>
    /// True between sending a move request and receiving PlacementResult; while set, the ghost
    /// stays on the requested cell.
    /// </summary>
    private bool placementPending;
    /// <summary>
    /// Vertical offset of the case during the open animation; every cell-to-position conversion
    /// uses it.
    /// </summary>
    private Vector2 caseOrigin;
    private Image ghostTint;
    private bool initialized;
    private bool treasures;
    private bool treasureCombining;
    private bool treasureExamining;
    private bool treasureRotating;
    /// <summary>
    /// treasureChoice is the treasure shown in the wallet, treasureCandidate the combine partner
    /// picked once, treasureFocus a row to scroll to and select on the next build, and
    /// lastTreasureClick the row used for double-click timing.
    /// </summary>
    private string treasureChoice = "";
    private string treasureCandidate = "";
    private string treasureFocus = "";
    private string lastTreasureClick = "";
    /// <summary>
    /// Scroll offset of the treasure rows, saved before each rebuild so the list does not jump back
    /// to the top.
    /// </summary>
    private float treasureScrollTop;
    private float lastTreasureClickAt;
    private float treasureYaw;
    private float treasurePitch;
    private RectTransform treasureRows;
    private RectTransform treasureViewport;
    private ItemMesh treasureModel;
    private Texture2D treasureSpotlight;
    private static readonly Color Ink = new(0.88235295f,0.88235295f,0.8039216f), TreasureLine = new(0.42f,0.40f,0.32f), TreasureGold = new(0.88f,0.78f,0.54f);
    /// <summary>
    /// Stores the reward text shown on the shop's landing page and clears stamp so it appears at
    /// once; does nothing when no menu exists.
    /// </summary>
    public static void MedallionReward(string text) { if (Instance != null) { Instance.medallionReward = text; Instance.stamp = ""; } }
    /// <summary>
    /// Hides the canvas and fallback event system and returns every mode, selection and timer to
    /// its initial value, but keeps root, so Ready stays true and the next open reuses it.
    /// </summary>
    internal void ResetSession()
    {
        if (root != null) root.SetActive(false);
        if (ownedEvents != null) ownedEvents.SetActive(false);
        CloseTreasure();
        ResetTreasureMode();
        CancelMove(); ReleaseContent(); medallionReward = dropMessage = treasureChoice = combineId = splitId = examineKind = commandItemId = ""; dropMessageUntil = 0f; storageScroll = shopItem = scroll = 0; selected = shopPage = lastClicked = -1;
        wasOpen = lastCase = commands = confirm = shortcuts = lightMenu = false; frame = pageFrame = clickedAt = placedAt = 0f; lightClicked = -10f; combineStartedFrame = -1; stamp = "";
    }
    /// <summary>
    /// The message stays visible for six seconds of unscaled time; Animate blanks dropFeedback once
    /// dropMessageUntil passes.
    /// </summary>
    public void DropResult(string message) { dropMessage = message; dropMessageUntil = Time.unscaledTime + 6f; }
    private void BeginMove()
    {
        // Cloning lets the ghost change position and rotation without touching State. An
        // out-of-range selection starts nothing. herbSourceId is left alone, so the herb Combine
        // command can call this first and then mark the drag.
        var s=Controller.Instance.State; if(selected<0||selected>=s.Items.Count)return; movingFromLight=false;lightMenu=false;moving=s.Items[selected].Clone(); movingIndex=selected; commands=shortcuts=false; placementPending=false; stamp="";
    }
    /// <summary>
    /// Unlike ClearMovingItem, this also ends herb combining.
    /// </summary>
    private void CancelMove(){ herbSourceId=""; ClearMovingItem(); }
    private void ClearMovingItem() { moving=null;movingFromLight=false; movingIndex=-1; placementPending=false; stamp=""; }
    /// <summary>
    /// Server answer to a placement request. Success ends the move; failure keeps the ghost so the
    /// player can choose another cell.
    /// </summary>
    public void PlacementResult(bool success)
    {
        placementPending=false;
        if(success){CancelMove();return;}
        UiAudio.Play("error");
    }
    public bool Ready => initialized && root != null;
    public NativeMenus() => Instance = this;
    /// <summary>
    /// 640 x 480 rectangle centred on its parent; this is the authored coordinate space that every
    /// panel below is laid out in.
    /// </summary>
    private static RectTransform Center(string name,Transform parent)
    {
        var r=UiArt.Rect(name,parent,0,0,640,480); r.pivot=r.anchorMin=r.anchorMax=new Vector2(.5f,.5f); r.anchoredPosition=Vector2.zero; return r;
    }
    /// <summary>
    /// Single-line label that shrinks its font from the given size down to at most 10 to fit, and
    /// truncates if it still overflows.
    /// </summary>
    private static TextMeshProUGUI Label(Transform p,string text,float x,float y,float w,float h,int size=22)
    {
        var t=UiArt.Text(p,text,x,y,w,h,size,Ink); t.overflowMode=TextOverflowModes.Truncate; t.enableWordWrapping=false; t.alignment=TextAlignmentOptions.MidlineLeft; t.margin=new Vector4(2,2,2,2); t.enableAutoSizing = true; t.fontSizeMin = Mathf.Min(10,size); t.fontSizeMax = size; return t;
    }
    private static Button Button(Transform p,string text,float x,float y,float w,float h,Action click,bool enabled=true,string art=null,bool highlight=false)
    {
        // The nearly transparent image acts as the button's target graphic; a highlighted button
        // gets a brown fill instead.
        var r=UiArt.Rect(text.Length>0?text:"Menu choice",p,x,y,w,h); var img=r.gameObject.AddComponent<Image>(); img.color=highlight?new Color(.43f,.32f,.20f,.8f):new Color(0,0,0,.001f);
        // Every click plays the confirm sound, runs the action, then clears the live menu's stamp,
        // so any button press triggers a rebuild on the next tick.
        var b=r.gameObject.AddComponent<Button>(); b.targetGraphic=img; b.interactable=enabled; var c=b.colors; c.highlightedColor=new Color(1,.84f,.54f); c.selectedColor=c.highlightedColor; b.colors=c; b.onClick.AddListener(()=>{UiAudio.Play("confirm");click();if(Instance!=null)Instance.stamp="";});
        // Art buttons draw a greyed icon when disabled. Text buttons size their label from the
        // button height, min(22, max(10, h-6)): 18 gives 12 and 30 gives 22.
        if(art!=null){var i=UiArt.Image(r,art,0,0,w,h,enabled?Ink:new Color(.3f,.3f,.27f)); i.preserveAspect=true;}
        else if(text.Length>0){var l=Label(r,text,6,3,w-12,h-6,Mathf.Min(22,Math.Max(10,(int)h-6)));l.margin=Vector4.zero;l.color=enabled?Ink:new Color(.32f,.32f,.29f);}
        return b;
    }
    /// <summary>
    /// Builds the persistent overlay canvas and its three layouts. If any step throws, the
    /// half-built root is destroyed and the error rethrown, so the next tick tries again from
    /// nothing.
    /// </summary>
    private void Create()
    {
        try
        {
        root=new GameObject("RE4 original subscreen",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster),typeof(CaseBackdrop)); UnityEngine.Object.DontDestroyOnLoad(root);
        // Overlay mode with a very high sorting order keeps this canvas above the game's other
        // screen-space canvases.
        var c=root.GetComponent<Canvas>(); c.renderMode=RenderMode.ScreenSpaceOverlay; c.sortingOrder=31999;
        // Scales from a 640 x 360 reference; TickCore adjusts the match mode every frame depending
        // on case or shop.
        var scaler=rootScaler=root.GetComponent<CanvasScaler>();rootBackdrop=root.GetComponent<CaseBackdrop>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=new Vector2(640,360); scaler.screenMatchMode=CanvasScaler.ScreenMatchMode.Expand;
        stage=Center("Original 640 x 480 subscreen coordinates",root.transform);fade=stage.gameObject.AddComponent<CanvasGroup>();
        background=new OriginalUi(stage,"common_8","common_textures");
        // Hides nodes 253 and 254 of the background layout.
        background.Hide(253,254);
        // Among nodes at level 2 or deeper, only level-2 nodes of kind 0 stay visible.
        heading=new OriginalUi(stage,"common_7","common_textures"); foreach(var node in heading.Nodes.Values)if(node.Data.level>=2)node.Visible=node.Data.level==2&&node.Data.kind==0;
        currency=new OriginalUi(stage,"common_3","common_textures"); currency.Hide(9,10);
        initialized=true; Plugin.Log("Original inventory/shop layout tables loaded; authored transition playback enabled.");
        }
        catch(Exception err)
        {
            if(root!=null){root.SetActive(false);UnityEngine.Object.Destroy(root);}
            root=null;rootScaler=null;rootBackdrop=null;initialized=false;throw;
        }
    }
    /// <summary>
    /// Handles Esc or back in priority order, from examine, herb drag and light menu through
    /// treasures, dialogs, carrying, shortcuts and commands to a shop page. It returns true when
    /// one layer was closed, and false when nothing remained, so the caller can close the whole
    /// menu.
    /// </summary>
    public bool Back()
    {
        if(examineKind.Length>0){examineKind="";stamp="";return true;}
        if(herbSourceId.Length>0){UiAudio.Play("cancel");CancelMove();return true;}
        if(lightMenu){lightMenu=false;stamp="";return true;}
        // Treasure mode always consumes back, stepping out of combine or examine before closing
        // the wallet.
        if(treasures) return BackFromTreasure();
        if(combineId.Length>0){combineId="";stamp="";return true;}
        if(splitId.Length>0){splitId="";stamp="";return true;}
        if(moving!=null){UiAudio.Play("cancel");CancelMove();return true;}
        if(shortcuts){UiAudio.Play("cancel");shortcuts=false;stamp="";return true;}
        if(commands||confirm){UiAudio.Play("cancel");commands=false;confirm=false;stamp="";return true;}
        // A shop page returns to the page chooser and restarts the page animation.
        if(Controller.Instance?.MerchantOpen==true&&shopPage>=0){UiAudio.Play("cancel");shopPage=-1;pageFrame=0;stamp="";return true;}
        return false;
    }
    public void Tick()
    {
        // On any failure the menu is hidden, closed through the controller and reported with a
        // toast, then the exception is rethrown.
        try { TickCore(); }
        catch { if(root!=null)root.SetActive(false);if(ownedEvents!=null)ownedEvents.SetActive(false);if(Controller.Instance?.MenuOpen==true){Controller.Instance.FinishMenuClose();Controller.Instance.Toast("RE4 menu could not open — see BepInEx log");}wasOpen=false;stamp="";throw; }
    }
    /// <summary>
    /// One frame of the menu: enforce closing conditions, set up the canvas, animate, rebuild if
    /// the state signature changed, then route input to the active mode.
    /// </summary>
    private void TickCore()
    {
        // A held or action-blocked local player forces the menu shut before anything is drawn.
        var controller=Controller.Instance;if(controller!=null){var mercPlayer=Controller.Player;if(mercPlayer!=null&&(MercRestraints.Held(mercPlayer.actualClientId)>=0||NativeInteractions.For(mercPlayer).BlocksActions)){if(controller.MenuOpen)controller.FinishMenuClose();}}
        // The menu only exists for the Leon-suited local player while the controller reports it
        // open; otherwise every overlay, preview and carried item is cleared.
        if(controller==null || !LeonSuit.IsLeon(Controller.Player) || !controller.MenuOpen)
        {
            if(root!=null)root.SetActive(false); if(ownedEvents!=null&&ownedEvents.activeSelf)ownedEvents.SetActive(false); wasOpen=false; stamp=""; splitId=""; examineKind=""; CloseTreasure(); lightMenu=false; ClearTreasureArt(); examine?.Dispose(); examine=null; examineImage?.Dispose(); examineImage=null; CancelMove(); return;
        }
        if(!Ready)Create();
        // The game can disable its own EventSystem while another native menu opens.
        // Reclaim event processing immediately, but retain this mod's widgets between frames.
        if(UnityEngine.EventSystems.EventSystem.current==null||!UnityEngine.EventSystems.EventSystem.current.isActiveAndEnabled){if(ownedEvents==null){ownedEvents=new GameObject("RE4 UI Events",typeof(UnityEngine.EventSystems.EventSystem),typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));UnityEngine.Object.DontDestroyOnLoad(ownedEvents);ownedEvents.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>().AssignDefaultActions();}else ownedEvents.SetActive(true);}
        // Reactivated every frame because ResetSession and closing both deactivate it.
        root.SetActive(true);
        // Keep explicit references: after a native display change Unity can report a
        // destroyed wrapper as inactive before our reset runs. The scaler settings are
        // reapplied directly every frame.
        if(rootScaler==null)rootScaler=root.GetComponent<CanvasScaler>();
        if(rootBackdrop==null)rootBackdrop=root.GetComponent<CaseBackdrop>();
        // The case view uses Expand; the shop matches height only, since a match value of 1 uses
        // height alone, so its art scales with screen height.
        rootScaler.referenceResolution=new Vector2(640,360);rootScaler.screenMatchMode=controller.CaseOpen?CanvasScaler.ScreenMatchMode.Expand:CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;rootScaler.matchWidthOrHeight=1f;rootBackdrop.SetCase(controller.CaseOpen);
        // Only while the window is focused, so the cursor is not confined when the player has
        // switched away.
        if(Application.isFocused){Cursor.lockState=CursorLockMode.Confined;Cursor.visible=true;}
        // A fresh open or a switch between case and shop resets selection, dialogs and animation
        // so nothing carries over from the other view.
        bool rebuild=!wasOpen||lastCase!=controller.CaseOpen;if(rebuild){lightMenu=false;CancelMove();lastClicked=-1;frame=0;pageFrame=0;commands=confirm=shortcuts=false;combineId="";splitId="";shopPage=-1;selected=-1;scroll=0;stamp="";lastCase=controller.CaseOpen;wasOpen=true;}
        // Moves toward 15 when opening and 0 when closing at 30 per second, so a full close from
        // 15 reaches 0 after half a second.
        frame=Mathf.MoveTowards(frame,controller.ClosingMenu?0:15,Time.unscaledDeltaTime*30); pageFrame+=Time.unscaledDeltaTime*30;
        // Only when the close animation has fully run is the controller told the menu is closed.
        if(controller.ClosingMenu && frame<=0){controller.FinishMenuClose();root.SetActive(false);if(ownedEvents!=null)ownedEvents.SetActive(false);wasOpen=false;return;}
        // Alpha is full by frame 3, a tenth of a second; clicks are accepted only from frame 12
        // and never while closing.
        fade.alpha=Mathf.Clamp01(frame/3);fade.interactable=!controller.ClosingMenu&&frame>=12;fade.blocksRaycasts=fade.interactable;
        heading.Root.gameObject.SetActive(false);background.Root.gameObject.SetActive(false);
        if(!controller.CaseOpen)
        {
            // Fills eight digit marks from the units upward, hiding leading zeros but always
            // showing the units digit. For 1205 the marks read 5, 0, 2, 1 and marks 5 to 8 are
            // hidden; only the lowest eight digits can show.
            int remaining=controller.State.Pesetas;for(int d=1;d<=8;d++){var node=currency.Mark(d);node.Frame=remaining%10;node.Visible=d==1||remaining>0;remaining/=10;}
            currency.Root.gameObject.SetActive(true);currency.Draw(0,false);
        }
        else if(currency.Root.gameObject.activeSelf)currency.Root.gameObject.SetActive(false);
        // Items may have shifted since the menu opened, so the selection is found again by CaseId;
        // if that item is gone the command menu closes.
        if(commands&&commandItemId.Length>0){selected=controller.State.Items.FindIndex(i=>i.CaseId==commandItemId);if(selected<0){commands=shortcuts=false;commandItemId="";}}
        // Joins every value the built widgets depend on: modes, selections, scrolls, storage
        // revision, key bindings, health, stock day, held object, pesetas and notices. Any change
        // to one of them rebuilds the content.
        string sig=herbSourceId+":"+moving?.CaseId+":"+treasures+":"+treasureChoice+":"+treasureCandidate+":"+treasureCombining+":"+treasureExamining+":"+GameplaySettings.Current.NonRE4Content+":"+SharedStorage.Open+":"+SharedStorage.Data.Revision+":"+storageScroll+":"+lightMenu+":"+movingFromLight+":"+combineId+":"+splitId+":"+ModBindings.Revision+":"+(controller.CaseOpen?"case:":"shop:")+selected+":"+
            commands+":"+confirm+":"+shortcuts+":"+shopPage+":"+shopItem+":"+scroll+":"+(Controller.Player?.health??0)+":"+MerchantStock.Day+":"+
            (MercenaryLights.LocalItem!=null)+":"+(!controller.CaseOpen&&Controller.Player!=null && MerchantWorld.CanTrade(Controller.Player))+":"+controller.StateRevision+":"+
            (controller.State.Items.Count+":"+controller.State.Pesetas+":"+controller.State.Weapon+":"+controller.State.Grenade+":"+controller.Armed+":"+(Controller.Player?.currentlyHeldObjectServer?.NetworkObjectId??ulong.MaxValue)+":"+
            (Controller.Player?.isInHangarShipRoom??false)+":"+(Time.unscaledTime<controller.NoticeUntil?controller.Notice:""));
        var currentMouse=Mouse.current;
        // True while the left button is held or on its release frame, when a button click may
        // still be in progress.
        bool pointerInput=currentMouse!=null&&(currentMouse.leftButton.isPressed||currentMouse.leftButton.wasReleasedThisFrame);
        // Rebuilding destroys the widgets, so it waits until no click is in progress. It rebuilds
        // at once only when there is no content yet, on a forced rebuild, or while an herb drag
        // has the button held.
        if(stamp!=sig && ((!pointerInput||content==null)||rebuild||(herbSourceId.Length>0&&moving!=null&&currentMouse.leftButton.isPressed))){ stamp=sig;Build(controller); }
        // Runs after any rebuild so new widgets are positioned in the same frame.
        Animate(controller);
        // Examine mode takes all input: right click leaves, and a left drag turns the mesh 0.4
        // degrees per pixel with pitch held between -85 and 85.
        if(examineKind.Length>0)
        {
            var mouse=Mouse.current;
            if(mouse?.rightButton.wasPressedThisFrame==true){examineKind="";stamp="";}
            else if(mouse?.leftButton.isPressed==true){var delta=mouse.delta.ReadValue();examineYaw+=delta.x*.4f;examinePitch=Mathf.Clamp(examinePitch-delta.y*.4f,-85,85);}
            examine?.DrawPreview(500,280,examineYaw,1,examinePitch);
            return;
        }
        // The treasure wallet has its own input handling, and case input is skipped while it is
        // open.
        if(treasures) { TickTreasure(controller); return; }
        // Case and keyboard input wait until the open animation reaches 12 and stop while the
        // split dialog is open, since that dialog is driven by its buttons and slider.
        if(!controller.ClosingMenu&&frame>=12&&splitId.Length==0)
        {
            if(controller.CaseOpen){HoverName(controller);PointerInput(controller);}
            KeyboardInput(controller);
        }
    }
    /// <summary>
    /// Disposes every mesh and image renderer and nulls the widget references, so Animate,
    /// HoverName and input skip widgets that no longer exist. Then it destroys the content tree.
    /// </summary>
    private void ReleaseContent()
    {
        ClearTreasureArt();
        examine?.Dispose();examine=null;examineImage?.Dispose();examineImage=null;lightIcon?.Dispose();lightIcon=null;lightCharge=null;lightFill=null;dropFeedback=carryLabel=null;storagePanel=null;flashlightRect=null;
        foreach(var item in itemMeshes)item.mesh.Dispose();itemMeshes.Clear();
        ghostImage?.Dispose();ghostImage=null;ghostRect=commandBox=null;ghostTint=null;shopPreview?.Dispose();shopPreview=null;caseModel?.Dispose();caseModel=null;shopFrame=shopList=shopDetail=null;shopRows=null;pieces.Clear();grid.Clear();if(content!=null){content.SetActive(false);UnityEngine.Object.Destroy(content);}content=null;
    }
    private void Build(Controller c)
    {
        // Each build starts from an empty content tree; nothing is kept between builds except the
        // state fields.
        ReleaseContent();content=Center("Subscreen contents",stage).gameObject;
        // An open case shows storage plus a reduced case when shared storage is open, otherwise
        // the case alone; a closed case shows the shop.
        if(c.CaseOpen){if(SharedStorage.Open)Storage(content.transform,c);else Case(content.transform,c);}else Shop(content.transform,c);
        // Keep the money display above the freshly built panel.
        currency.Root.SetAsLastSibling();
        // Treasure and examine overlays are built last so they draw above the case.
        if(treasures) TreasurePanel(content.transform,c);
        if(examineKind.Length>0)Examine(content.transform);
    }
    /// <summary>
    /// Storage layout: the case drawn at 65% size shifted 110 units right, beside a list of six
    /// 38-unit rows with paging buttons.
    /// </summary>
    private void Storage(Transform panel,Controller c)
    {
        var caseRoot=Center("Storage attache case",panel);caseRoot.localScale=Vector3.one*.65f;caseRoot.anchoredPosition=new Vector2(110,0);Case(caseRoot,c);
        var list=storagePanel=UiArt.Rect("Shared storage list",panel,4,77,205,330);UiArt.Image(list,null,0,0,205,330,new Color(.018f,.025f,.026f,.92f));
        Label(list,"TYPEWRITER",8,7,190,28,20);Label(list,SharedStorage.Data.Items.Count+" / "+SharedStorage.Limit+" entries",8,35,190,24,15);
        // Keeps the window inside the list; with 10 entries the first visible index can be 0 to 4,
        // and with 6 or fewer it stays 0.
        storageScroll=Math.Clamp(storageScroll,0,Math.Max(0,SharedStorage.Data.Items.Count-6));
        for(int row=0;row<6&&row+storageScroll<SharedStorage.Data.Items.Count;row++)
        {
            // Clicking a row asks the server for that stored entry by its id.
            var item=SharedStorage.Data.Items[row+storageScroll];var m=item.Equipment;var button=Button(list,"",5,65+row*38,195,37,()=>Session.Request("storageget",0,default,item.Id),true,null,false);
            string art=item.Native==null?UiArt.Item(m.Kind):null;
            if(art!=null)UiArt.Image(button.transform,art,2,2,40,33).preserveAspect=true;else Label(button.transform,item.Native!=null?"LC":"?",4,3,36,30,14);
            Label(button.transform,ItemNames.Display(m.Kind)+(m.ThermalScope?" [IR]":"")+(m.Count>1?" ×"+m.Count:""),46,0,145,21,16);
            // Native entries can only be retrieved. Weapons show their loaded count and 1-based
            // power and capacity levels. Other stacks show what fits in one slot: a count of 50
            // with a stack limit of 30 reads "Take up to 30".
            Label(button.transform,item.Native!=null?"Retrieve only":m.Weapon>=0?"Loaded "+m.Loaded+" | P"+(m.PowerLevel+1)+" C"+(m.CapacityLevel+1):"Take up to "+Math.Min(m.Count,new CaseItem(m.Kind,1).StackLimit),46,20,145,16,11);
        }
        if(SharedStorage.Data.Items.Count==0)Label(list,"Storage is empty",8,75,190,26,17);
        // The arrows page by a full six rows, clamped the same way as above.
        Button(list,"▲",6,296,48,27,()=>storageScroll=Math.Max(0,storageScroll-6),true,null,false);
        Button(list,"▼",62,296,48,27,()=>storageScroll=Math.Min(Math.Max(0,SharedStorage.Data.Items.Count-6),storageScroll+6),true,null,false);
        Button(list,"Close",116,296,82,27,()=>c.SetMenu(false,false),true,null,false);
        Label(panel,"Store RE4 items from the case. Select a stored item to take it.",12,424,610,25,17);
    }
    private void Case(Transform panel,Controller c)
    {
        // Chooses the case art from the width: 15 or more gives 3, 14 gives 2, 12 or 13 gives 1,
        // narrower gives 0.
        var s=c.State;int view=s.CaseWidth>=15?3:s.CaseWidth>=14?2:s.CaseWidth>=12?1:0;
        caseModel=new CaseModel(panel,view);
        Label(panel,"Medallions: "+s.Medallions.Count,210,96,180,18,13);
        // Auto-sort is disabled while an item is carried and ends any move before asking the
        // server.
        CaseHeaderButton(panel,"Auto-sort",257,126,()=>{CancelMove();commands=false;Session.Request("autosort");},moving==null,true);
        // The label counts every owned treasure.
        CaseHeaderButton(panel,"Treasures: "+GemRules.All.Sum(g=>s.Count(g.Kind)),55,0,OpenTreasure);
        Label(panel,s.Pesetas.ToString("N0")+" ptas.",410,68,175,28,20).alignment=TextAlignmentOptions.Right;
        carryLabel=Label(panel,"",59,96,120,18,15);
        // Copies the HUD weight counter's colour at full opacity so the carry label matches it.
        if(HUDManager.Instance?.weightCounter is TMPro.TMP_Text originalWeight){var color=originalWeight.color;color.a=1;carryLabel.color=color;}
        // All item rectangles, grid lines and the ghost are children of this board, and
        // BoardPointer maps the pointer through it.
        itemsRoot=Center("Case board",panel);
        // The original case has one-pixel authored walls, not heavy UI borders; a
        // faint grid marks the individual cells.
        for(int x=0;x<=s.CaseWidth;x++)GridLine(x,0,x,s.CaseHeight);for(int y=0;y<=s.CaseHeight;y++)GridLine(0,y,s.CaseWidth,y);
        // The herb being combined, or null; it decides which items get a blue combine glow.
        var herb=s.Items.FirstOrDefault(i=>i.CaseId==herbSourceId);
        for(int n=0;n<s.Items.Count;n++)
        {
            var it=s.Items[n];var (w,h)=it.Size;
            // The carried item is left out here and drawn by the ghost instead.
            if(moving!=null && n==movingIndex)continue;
            // Created 1 x 1; Animate gives it its real position and size from the recorded cell
            // rectangle.
            var rect=UiArt.Rect($"Case item {n}",itemsRoot,0,0,1,1);pieces.Add((rect,it.X,it.Y,w,h));
            bool combineTarget=CanMixHerbs(herb,it);
            // The glow stretches over the whole item rectangle.
            if(combineTarget){var glow=UiArt.Image(rect,null,0,0,1,1,new Color(.13f,.38f,.88f,.48f)).rectTransform;glow.anchorMin=Vector2.zero;glow.anchorMax=Vector2.one;glow.offsetMin=glow.offsetMax=Vector2.zero;}
            itemMeshes.Add((new InventoryImage(rect,it),it));
            Border(rect,combineTarget?new Color(.35f,.68f,1):new Color(1,1,1,.75f));
            if(selected==n)Corners(rect);
            // Knives show their durability in the quantity mark; stacks show their count.
            if(KnifeRules.Is(it))StackCount(rect,(int)Math.Ceiling(it.KnifeDurability));
            else if(it.Count>1)StackCount(rect,it.Count);
        }
        // Caption of the selected item at build time; HoverName replaces it each frame.
        caseCaption=Label(panel,selected>=0&&selected<s.Items.Count?ItemNames.Display(s.Items[selected].Kind):"",300,373,300,28,22);
        caseCaption.alignment=TextAlignmentOptions.Center;
        // Word-wrapped and ignoring raycasts so drop messages never block clicks on the case.
        dropFeedback=Label(panel,"",300,402,300,17,12);dropFeedback.alignment=TextAlignmentOptions.Center;dropFeedback.enableWordWrapping=true;dropFeedback.raycastTarget=false;
        if(moving!=null)
        {
            // The ghost's tint image ignores raycasts, so clicks pass through to the board
            // beneath.
            ghostRect=UiArt.Rect("Moving item preview",itemsRoot,0,0,1,1);ghostTint=ghostRect.gameObject.AddComponent<Image>();ghostTint.raycastTarget=false;
            ghostImage=new InventoryImage(ghostRect,moving);
            // Knife durability is rounded up, so 12.3 shows as 13.
            if(KnifeRules.Is(moving))StackCount(ghostRect,(int)Math.Ceiling(moving.KnifeDurability));
            else if(moving.Count>1)StackCount(ghostRect,moving.Count);
        }
        // The flashlight slot and the menus after it are built in this order, so later dialogs
        // draw on top.
        FlashlightSlot(panel,c);
        if(lightMenu)LightCommands(panel,c);
        if(commands&&selected>=0&&selected<s.Items.Count)Commands(panel,c);
        if(splitId.Length>0)SplitDialog(panel,c);
        if(combineId.Length>0)CombineDialog(panel,c);
        if(herb!=null)Label(panel,"Place onto a blue herb to combine",180,406,310,24,16).alignment=TextAlignmentOptions.Center;
    }
    private void GridLine(float x,float y,float ex,float ey)
    {
        // Starts as a 1 x 0.45 image; Animate sets its length, thickness and angle.
        var line=UiArt.Image(itemsRoot,null,0,0,1,.45f,new Color(.45f,.48f,.43f,.55f)).rectTransform;
        // Pivoting on the left middle makes anchoredPosition the line's start point and lets
        // rotation swing it about that point.
        line.anchorMin=line.anchorMax=new Vector2(.5f,.5f);line.pivot=new Vector2(0,.5f);
        grid.Add((line,x,y,ex,ey));
    }
    private void Examine(Transform panel)
    {
        // The overlay is also stored as commandBox, so HoverName and PointerInput treat everything
        // under it as blocked.
        var overlay=commandBox=UiArt.Rect("Examine original item",panel,0,0,640,480);UiArt.Image(overlay,null,0,0,640,480,new Color(.004f,.006f,.008f,.97f)).raycastTarget=true;
        try
        {
            var meshRect=UiArt.Rect("Examine mesh",overlay,70,90,500,280);
            // Custom items show a fixed 2D render with no rotation; other kinds get a 3D mesh that
            // TickCore redraws at the current yaw and pitch.
            if(GameApi.TryGetCustomItem(examineKind,out _))
            {
                // Custom items provide fixed-camera 2D renders; present those
                // instead of the 3D preview.
                examineImage=new InventoryImage(meshRect,new CaseItem(examineKind,1));
                examineImage.DrawPreview(500,280,0);
            }
            else examine=new ItemMesh(meshRect,examineKind,true);
        }
        catch(Exception error)
        {
            // A missing mesh only logs and shows a notice, so the overlay still opens and can be
            // closed.
            Plugin.Log("Item examination unavailable for "+examineKind+": "+error.Message);
            Label(overlay,"Original mesh is unavailable for this item",80,220,500,30,20);
        }
        Label(overlay,ItemNames.Display(examineKind),80,40,480,35,26);
        // The hint depends on whether a fixed 2D render was used.
        Label(overlay,examineImage==null?"Drag to rotate • Right click or Esc to return":"Original assembled icon • Right click or Esc to return",80,390,490,30,18);
        Button(overlay,"Back",480,430,110,30,()=>{examineKind="";stamp="";});
    }
    private static void CaseHeaderButton(Transform panel,string text,float x,float width,Action action,bool enabled=true,bool centered=false)
    {
        // A width of 0 means the button is sized to its text.
        var b=Button(panel,text,x,68,width==0?190:width,28,action,enabled); b.targetGraphic.color=new Color(.06f,.07f,.07f,.62f);var rect=(RectTransform)b.transform;var label=b.GetComponentInChildren<TextMeshProUGUI>();
        // The button becomes the label's preferred width plus 12 units of padding, with the label
        // 1 unit wider than its text.
        if(width==0){float preferred=Mathf.Ceil(label.GetPreferredValues(text).x);rect.sizeDelta=new Vector2(preferred+12,28);label.rectTransform.sizeDelta=new Vector2(preferred+1,22);}
        Border(rect,new Color(.77f,.73f,.59f,enabled?.8f:.35f));if(centered)label.alignment=TextAlignmentOptions.Center;
    }
    // The quantity mark is a compact digit with a black outline near the item's
    // lower-right corner.
    private static void StackCount(RectTransform item,int quantity)
    {
        // Anchored to the item's lower-right corner, inset 2 units, so the count follows the item
        // whatever its size.
        var holder=UiArt.Rect("Stack quantity",item,0,0,42,24);holder.anchorMin=holder.anchorMax=holder.pivot=new Vector2(1,0);holder.anchoredPosition=new Vector2(-2,2);
        var text=quantity.ToString();
        void Layer(float x,float y,Color color){var label=Label(holder,text,x,y,42,24,18);label.color=color;label.alignment=TextAlignmentOptions.BottomRight;}
        // Eight black copies offset 0.8 units in each direction form the outline; the Ink copy
        // drawn last sits on top.
        for(int dx=-1;dx<=1;dx++)for(int dy=-1;dy<=1;dy++)if(dx!=0||dy!=0)Layer(dx*.8f,dy*.8f,Color.black);
        Layer(0,0,Ink);
    }
    /// <summary>
    /// Edges 0 and 1 are the bottom and top, stretched across the width; edges 2 and 3 are the left
    /// and right, stretched across the height, each 0.35 units thick.
    /// </summary>
    private static void Border(RectTransform parent,Color color){foreach(var edge in new[]{0,1,2,3}){var r=UiArt.Image(parent,null,0,0,1,1,color).rectTransform;r.pivot=new Vector2(.5f,.5f);r.anchorMin=edge<2?new Vector2(0,edge):new Vector2(edge-2,0);r.anchorMax=edge<2?new Vector2(1,edge):new Vector2(edge-2,1);r.anchoredPosition=Vector2.zero;r.sizeDelta=edge<2?new Vector2(0,.35f):new Vector2(.35f,0);}}
    private void BeginLightMove()
    {
        // Does nothing when no flashlight is equipped. Otherwise the flashlight is carried with
        // movingIndex -1, which DrawGhost and PointerInput treat as coming from the slot.
        var lamp=Controller.Instance.State.Flashlight; if(lamp==null)return;
        moving=lamp.Clone(); movingFromLight=true;movingIndex=-1; lightMenu=commands=false; placementPending=false; stamp="";
    }
    /// <summary>
    /// True when the pointer is over the flashlight slot; always false before the slot is built or
    /// without a mouse.
    /// </summary>
    private bool OverLight()=>flashlightRect!=null&&Mouse.current!=null&&RectTransformUtility.RectangleContainsScreenPoint(flashlightRect,Mouse.current.position.ReadValue());
    private void FlashlightSlot(Transform panel,Controller c)
    {
        // A click on an empty slot does nothing. A second click within 0.35 s picks the flashlight
        // up; a single click opens its action menu.
        var slot=Button(panel,"",44,368,42,42,()=>{
            if(c.State.Flashlight==null)return;
            if(Time.unscaledTime-lightClicked<=.35f){lightClicked=-10;BeginLightMove();}
            else{lightClicked=Time.unscaledTime;lightMenu=true;commands=false;}
        },true,null,false);
        flashlightRect=(RectTransform)slot.transform;slot.targetGraphic.color=new Color(.08f,.09f,.08f,.50f);Border(flashlightRect,new Color(1,1,1,.6f));
        var lamp=c.State.Flashlight;
        Label(panel,lamp==null?"Flashlight":ItemNames.Display(lamp.Kind),100,367,190,23,16);lightCharge=Label(panel,lamp==null?"Default":MercenaryLights.ChargeLabel,100,391,190,18,12);
        if(lamp==null)
        {
            // With no flashlight, the slot shows a grey silhouette of the game's flashlight icon,
            // looked up by name ignoring case.
            var icon=StartOfRound.Instance?.allItemsList?.itemsList.FirstOrDefault(i=>i!=null&&string.Equals(i.itemName,"Flashlight",StringComparison.OrdinalIgnoreCase))?.itemIcon;
            if(icon!=null){var image=UiArt.Image(flashlightRect,null,4,4,34,34,new Color(.32f,.32f,.32f,.78f));image.sprite=FlashlightSilhouette.Get(icon);image.preserveAspect=true;}
            return;
        }
        // While the flashlight is being carried the slot stays empty.
        if(movingFromLight)return;
        var iconRect=UiArt.Rect("Flashlight icon",flashlightRect,2,2,38,36);lightIcon=new InventoryImage(iconRect,lamp);lightIcon.DrawPreview(38,32,0);
        var adapter=FlashlightAdapters.Find(MercenaryLights.LocalItem);
        // Charge is known only when the local light item has a matching adapter; otherwise it is
        // null.
        var item=MercenaryLights.LocalItem;float? charge=item==null||adapter==null?null:adapter.Charge(item);
        // A null charge fails the comparison, so the charge bar is only built for a known
        // non-negative charge.
        if(charge>=0){UiArt.Image(iconRect,null,0,32,38,3,new Color(.1f,.1f,.1f,.9f));lightFill=UiArt.Image(iconRect,null,0,32,38,3,new Color(.6f,.8f,.45f));lightFill.type=Image.Type.Filled;lightFill.fillMethod=Image.FillMethod.Horizontal;lightFill.fillAmount=Mathf.Clamp01(charge.Value);}
    }
    private void LightCommands(Transform p,Controller c)
    {
        // Closes itself if the flashlight disappeared since the menu was opened.
        if(c.State.Flashlight==null){lightMenu=false;return;}
        var box=commandBox=UiArt.Rect("Flashlight item actions",p,95,265,174,102);UiArt.Image(box,null,0,0,174,102,new Color(.02f,.024f,.025f,.98f)).raycastTarget=true;
        Button(box,"Move",8,5,158,28,BeginLightMove);
        Button(box,"Return to case",8,35,158,28,()=>{Session.Request("flashlightunequip");lightMenu=false;});
        Button(box,"Drop",8,65,158,28,()=>{Session.Request("flashlightdrop");lightMenu=false;});
    }
    public void Combined(string id)
    {
        // Called after a combine result arrives; selects the resulting item by CaseId, which gives
        // -1 if it is not in the case.
        selected=Controller.Instance.State.Items.FindIndex(i=>i.CaseId==id);commands=false;combineId="";stamp="";
    }
    private void CombineDialog(Transform p,Controller c)
    {
        // Abandons the dialog if the source item has gone.
        var item=c.State.Items.FirstOrDefault(i=>i.CaseId==combineId);if(item==null){combineId="";return;}
        // Partners must be unlocked case items that can mix or take a scope with the source, with
        // only one entry per kind.
        var partners=c.State.Items.Where(i=>i.CaseId!=combineId&&!i.IsNative&&!i.Locked&&(OriginalPickupRules.Combine(item.Kind,i.Kind).Length>0||ThermalScopes.CanCombine(item,i))).GroupBy(i=>i.Kind).Select(g=>g.First()).ToArray();
        // Height is 110 plus 29 per partner, capped at 300: 3 partners give 197, while 7 would
        // give 313 and are capped.
        var box=commandBox=UiArt.Rect("Combine selected items",p,150,110,340,Math.Min(300,110+partners.Length*29));UiArt.Image(box,null,0,0,340,Math.Min(300,110+partners.Length*29),new Color(.02f,.024f,.025f,.98f));
        Label(box,"Combine "+ItemNames.Display(item.Kind)+" with:",12,8,316,28,17);
        // At most seven partner rows fit; each sends the pair as "source|partner".
        for(int i=0;i<partners.Length&&i<7;i++){var partner=partners[i];Button(box,ItemNames.Display(partner.Kind),12,40+i*29,316,27,()=>{Session.Request("mix",0,default,item.CaseId+"|"+partner.CaseId);combineId="";stamp="";});}
        // The cancel button sits 31 units above the box's bottom edge.
        if(partners.Length==0)Label(box,"No compatible item in the case",12,40,316,26,16);Button(box,"Cancel",12,Math.Min(300,110+partners.Length*29)-31,316,27,()=>{combineId="";stamp="";});
    }
    private void SplitDialog(Transform p, Controller c)
    {
        // Only stacks of two or more can be split; otherwise the dialog closes.
        var item=c.State.Items.FirstOrDefault(i=>i.CaseId==splitId);if(item==null||item.Count<2){splitId="";return;}
        // The amount stays in 1 to count-1, so both stacks keep at least one: a stack of 10 allows
        // 1 to 9.
        splitAmount=Mathf.Clamp(splitAmount,1,item.Count-1);
        // The dark full-stage layer behind the box makes the split modal.
        var overlay=UiArt.Rect("Split ammo modal",p,0,0,640,480);overlay.gameObject.AddComponent<Image>().color=new Color(0,0,0,.55f);
        var box=UiArt.Rect("Split ammo",overlay,155,150,330,190);UiArt.Image(box,null,0,0,330,190,new Color(.02f,.024f,.025f,.98f));
        Label(box,"Split "+ItemNames.Display(item.Kind),15,8,300,30,24);var amount=Label(box,splitAmount+" / "+item.Count,95,48,140,30,23);amount.alignment=TextAlignmentOptions.Center;
        Button(box,"-",20,48,60,30,()=>splitAmount=Math.Max(1,splitAmount-1));
        Button(box,"+",250,48,60,30,()=>splitAmount=Math.Min(item.Count-1,splitAmount+1));
        // A mouse-draggable slider sets the same amount as the -/+ buttons.
        var rail=UiArt.Rect("Amount",box,30,96,270,12);rail.gameObject.AddComponent<Image>().color=new Color(.23f,.24f,.21f);
        var fill=UiArt.Rect("Fill",rail,0,0,270,12);fill.gameObject.AddComponent<Image>().color=new Color(.68f,.62f,.40f);
        var handle=UiArt.Rect("Handle",rail,0,-4,15,20);var handleImage=handle.gameObject.AddComponent<Image>();handleImage.color=Ink;
        var slider=rail.gameObject.AddComponent<Slider>();slider.fillRect=fill;slider.handleRect=handle;slider.targetGraphic=handleImage;slider.wholeNumbers=true;slider.minValue=1;slider.maxValue=item.Count-1;slider.value=splitAmount;
        // Dragging updates the amount text directly without a rebuild, so the slider is not
        // destroyed mid-drag.
        slider.onValueChanged.AddListener(value=>{splitAmount=(int)value;amount.text=splitAmount+" / "+item.Count;});
        // The request carries the chosen amount and the stack's CaseId.
        Button(box,"Split",30,139,120,34,()=>{Session.Request("splitammo",splitAmount,default,splitId);splitId="";});
        Button(box,"Cancel",180,139,120,34,()=>splitId="");
    }
    private static void Corners(RectTransform parent)
    {
        // Each corner gets a 7 x 1 and a 1 x 7 bar anchored and pivoted on that corner, forming a
        // gold bracket.
        foreach(var corner in new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one})
        {
            var x=UiArt.Image(parent,null,0,0,7,1,new Color(.92f,.79f,.30f));var y=UiArt.Image(parent,null,0,0,1,7,new Color(.92f,.79f,.30f));
            foreach(var r in new[]{x.rectTransform,y.rectTransform}){r.anchorMin=r.anchorMax=r.pivot=corner;r.anchoredPosition=Vector2.zero;}
        }
    }
    private void Commands(Transform p,Controller c)
    {
        // weapon is the item's index in WeaponSpec.All, or -1 when the item is not a weapon.
        var item=c.State.Items[selected];int weapon=Array.FindIndex(WeaponSpec.All,v=>v.Name==item.Kind);
        // The shortcut grid needs 164 units; the full list is 244, or 252 when shared storage adds
        // a Store row.
        float height=shortcuts?164:SharedStorage.Open?252:244;
        // Place the menu beside the item, kept within the visible screen.
        Vector2 from=CaseModel.CenteredCell(item.X,item.Y,c.State.CaseWidth,c.State.CaseHeight,Vector2.zero);
        Vector2 to=CaseModel.CenteredCell(item.X+item.Size.Item1,item.Y+item.Size.Item2,c.State.CaseWidth,c.State.CaseHeight,Vector2.zero);
        // lower and upper are the stage-local positions of the screen's bottom-left and top-right
        // corners.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(stage,Vector2.zero,null,out var lower);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(stage,new Vector2(Screen.width,Screen.height),null,out var upper);
        // left and bottom measure how far the visible screen lies from the stage's left and top
        // edges, so the menu can be clamped to what is on screen rather than the 640 x 480 stage.
        float left=320+lower.x,bottom=240-upper.y;
        var (menuX,menuY)=CasePointerRules.Menu(320+from.x-left,240-from.y-bottom,320+to.x-left,240-to.y-bottom,upper.x-lower.x,upper.y-lower.y,174,height);
        var menu=commandBox=UiArt.Rect("Item command",p,menuX+left,menuY+bottom,174,height);UiArt.Image(menu,null,0,0,174,height,new Color(.02f,.024f,.025f,.96f));
        // Eight quick slots in two columns of 78 units and four rows of 30; slot copies the loop
        // index so each button assigns its own slot.
        if(shortcuts){Label(menu,"Scroll wheel order",8,4,158,22,14);for(int i=0;i<8;i++){int slot=i;Button(menu,(i+1)+" "+QuickSlots.Name(i),8+i%2*82,30+i/2*30,78,28,()=>{QuickSlots.Assign(slot,item);shortcuts=false;commands=false;});}return;}
        // row counts the buttons added so far; each new button sits 28 units below the last, so
        // only the commands that apply are stacked without gaps.
        int row=0;
        // The knife button is disabled when the knife is not usable.
        if(KnifeRules.Is(item))Button(menu,c.State.KnifeId==item.CaseId?"Selected knife":"Select knife",10,8+row++*28,150,26,()=>{Session.Request("knifeequip",0,default,item.CaseId);commands=false;},KnifeRules.Usable(item));
        if(!item.IsNative&&GameApi.TryGetCustomItem(item.Kind,out var customUsable)&&customUsable.Use!=null)Button(menu,"Use",10,8+row++*28,150,26,()=>{Session.Request("addonuse",0,default,item.CaseId);commands=false;});
        if(!item.IsNative)Button(menu,"Examine",10,8+row++*28,150,26,()=>{commands=false;examineKind=item.Kind;examineYaw=0;examinePitch=-8;});
        if(SharedStorage.Open&&!item.Locked&&!item.IsNative)Button(menu,"Store",10,8+row++*28,150,26,()=>{Session.Request("storageput",0,default,item.CaseId);commands=false;});
        if(item.IsNative)
        {
            // Only native items that qualify for the flashlight slot offer it.
            if(FlashlightEquipment.Eligible(NativeInventory.Resolve(item.NativeId)))Button(menu,"Flashlight slot",10,8+row++*28,150,26,()=>{Session.Request("flashlightequip",0,default,item.CaseId);commands=false;});
            // A native item counts as equipped when it is the object the player currently holds.
            var held=Controller.Player?.currentlyHeldObjectServer; bool equipped=held!=null&&held.NetworkObjectId==item.NativeId;
            // Native equip sends the network object id as an invariant-culture string so it parses
            // the same on every locale.
            Button(menu,equipped?"Unequip":"Equip",10,8+row++*28,128,26,()=>{if(equipped)Session.Request("unequip",0,default,item.CaseId);else Session.Request("nativeequip",selected,default,item.NativeId.ToString(System.Globalization.CultureInfo.InvariantCulture));commands=false;});
            if(!item.Locked)Button(menu,"Drop",10,8+row++*28,128,26,()=>{Session.Request("nativedrop",selected,default,item.NativeId.ToString(System.Globalization.CultureInfo.InvariantCulture));commands=false;});
        }
        // Scopes and unscoped rifles open the combine dialog rather than sending a request.
        if(!item.IsNative&&(item.Kind=="Infrared scope"||(ThermalScopes.Rifle(item)&&!item.ThermalScope)))Button(menu,"Attach scope",10,8+row++*28,150,26,()=>{combineId=item.CaseId;commands=false;});
        if(!item.IsNative&&ThermalScopes.Rifle(item)&&item.ThermalScope)Button(menu,"Remove scope",10,8+row++*28,150,26,()=>{Session.Request("scopedetach",0,default,item.CaseId);commands=false;});
        if(!item.IsNative&&!item.Locked)Button(menu,"Drop",10,8+row++*28,128,26,()=>{Session.Request("drop",selected,default,item.CaseId);commands=false;}); // weapons and ammo alike
        if(!item.IsNative&&weapon>=0)
        {
            // Equipped only while armed with this exact weapon.
            bool equipped=c.Armed&&c.State.Weapon==weapon;
            Button(menu,equipped?"Unequip":"Equip",10,8+row++*28,128,26,()=>{if(equipped)Session.Request("unequip",0,default,item.CaseId);else Session.Request("equip",weapon);commands=false;});
        }
        // Disabled unless ContentRules allows the blue herb under the current upgrades and content
        // setting.
        if(!item.IsNative&&item.Kind=="Blue herb")Button(menu,"Use",10,8+row++*28,128,26,()=>{Session.Request("useblue",0,default,item.CaseId);commands=false;},ContentRules.CanUseBlue(c.State.SaleUpgrades,GameplaySettings.Current.NonRE4Content));
        if(OriginalPickupRules.Id(item.Kind)>=0)
        {
            // Healing use is disabled when CanUse rejects the current health, with 100 assumed
            // when there is no player.
            if(OriginalPickupRules.NativeHealing(item.Kind)>0)Button(menu,"Use",10,8+row++*28,128,26,()=>{Session.Request("useherb",0,default,item.CaseId);commands=false;},OriginalPickupRules.CanUse(item.Kind,Controller.Player?.health??100,c.State.HerbUpgrades));
            // Starts drag-to-combine: select the herb, carry it, then record its CaseId and the
            // frame so the same click cannot drop it. Disabled when no item can mix with it.
            if(!item.IsNative&&!item.Locked&&OriginalPickupRules.Herb(item.Kind))Button(menu,"Combine",10,8+row++*28,128,26,()=>{selected=c.State.Items.FindIndex(other=>other.CaseId==item.CaseId);BeginMove();herbSourceId=item.CaseId;combineStartedFrame=Time.frameCount;lastClicked=-1;stamp="";},c.State.Items.Any(other=>CanMixHerbs(item,other)));
        }
        if(!item.IsNative && CampaignConsumables.Throwable(item.Kind))
        {
            // A throwable is equipped when it is the loadout's current grenade kind.
            bool equipped=c.State.Grenade==item.Kind;
            Button(menu,equipped?"Unequip":"Equip",10,8+row++*28,128,26,()=>{Session.Request(equipped?"unequip":"grenadeequip",0,default,item.CaseId);commands=false;});
        }
        // Ammo stacks of more than one start split at half, floored, with 1 as the minimum.
        if(InventoryActions.IsAmmo(item)&&item.Count>1)Button(menu,"Split",10,8+row++*28,128,26,()=>{splitId=item.CaseId;splitAmount=Math.Max(1,item.Count/2);commands=false;});
        // Only native items, weapons and throwables can take a quick slot.
        if(item.IsNative||weapon>=0||CampaignConsumables.Throwable(item.Kind))Button(menu,"Shortcut",10,8+row++*28,150,26,()=>shortcuts=true);
        // Rotate rereads the item at the current selection when clicked, and rotates it only if
        // that index is still valid.
        Button(menu,"Move",10,8+row++*28,150,26,BeginMove);Button(menu,"Rotate",10,8+row++*28,128,26,()=>{if(selected>=0&&selected<c.State.Items.Count)Session.Request("move",selected,default,"rotate:"+c.State.Items[selected].CaseId);});
    }
    /// <summary>
    /// Per-frame layout that needs no rebuild: drop text, the case slide-in, grid and item
    /// placement, shop slide animation, carry weight, flashlight charge and the swaying shop
    /// preview.
    /// </summary>
    private void Animate(Controller c)
    {
        if(dropFeedback!=null)dropFeedback.text=Time.unscaledTime<dropMessageUntil?dropMessage:"";
        if(c.CaseOpen&&caseModel!=null)
        {
            // The case slides up 8 units into place, eased by SmoothStep as frame goes from 0 to
            // 15.
            caseOrigin=new Vector2(0,-8*(1-Mathf.SmoothStep(0,1,frame/15)));
            caseModel.Draw(caseOrigin,0,true,c.State.CaseWidth,c.State.CaseHeight);
            // Line thickness is derived from the on-screen length of one board unit, so the grid
            // stays visually thin at any resolution.
            float stroke=InventoryLayout.GridStroke(Vector2.Distance(RectTransformUtility.WorldToScreenPoint(null,itemsRoot.TransformPoint(Vector3.zero)),RectTransformUtility.WorldToScreenPoint(null,itemsRoot.TransformPoint(Vector3.right))));
            foreach(var line in grid){
                var start=CaseModel.CenteredCell(line.xa,line.ya,c.State.CaseWidth,c.State.CaseHeight,caseOrigin);
                var end=CaseModel.CenteredCell(line.xb,line.yb,c.State.CaseWidth,c.State.CaseHeight,caseOrigin);
                var delta=end-start;
                // Each line is stretched from its start to its end cell point and rotated by atan2
                // of that span.
                line.rect.anchoredPosition=start;line.rect.sizeDelta=new Vector2(delta.magnitude,stroke);line.rect.localRotation=Quaternion.Euler(0,0,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg);
            }
            foreach(var piece in pieces)
            {
                var start=CaseModel.CenteredCell(piece.x,piece.y,c.State.CaseWidth,c.State.CaseHeight,caseOrigin);
                var end=CaseModel.CenteredCell(piece.x+piece.w,piece.y+piece.h,c.State.CaseWidth,c.State.CaseHeight,caseOrigin);
                // Positions are measured from the board's top-left, half the stage (320, 240) from
                // centre; height is start.y-end.y because cell y grows downward while canvas y
                // grows up.
                piece.rect.anchoredPosition=new Vector2(320+start.x,-240+start.y);piece.rect.sizeDelta=new Vector2(end.x-start.x,start.y-end.y);
            }
            // The ghost is drawn after the items so it appears above them.
            foreach(var item in itemMeshes)item.mesh.DrawCase(item.item,c.State.CaseWidth,c.State.CaseHeight,caseOrigin);DrawGhost(c);
        }
        // The list samples its animation up to frame 8 and the detail up to frame 9, so they
        // settle and stop moving.
        if(shopFrame!=null)shopFrame.Draw(0,false);if(shopList!=null)shopList.Draw(Mathf.Min(pageFrame,8),true);if(shopDetail!=null)shopDetail.Draw(Mathf.Min(pageFrame,9),true);
        // The rows start 400 units to the right and slide in along the curve of shop_2 mark 250.
        if(shopRows!=null)shopRows.anchoredPosition=new Vector2(400*(1-shopList.Mark(250).Data.curves[0].At(pageFrame,false)),0);
        if(carryLabel!=null)
        {
            // Prefers the game's own weight text; without it, shows pounds rounded from
            // MercTraversal.
            var player=Controller.Player;if(player!=null)carryLabel.text=HUDManager.Instance?.weightCounter?.text??(Mathf.RoundToInt(MercTraversal.Pounds(player))+" lb");
        }
        if(lightCharge!=null)lightCharge.text=c.State.Flashlight==null?"Default":MercenaryLights.ChargeLabel;
        // The bar keeps its last fill when the charge becomes unknown.
        if(lightFill!=null){var item=MercenaryLights.LocalItem;var adapter=item==null?null:FlashlightAdapters.Find(item);float? charge=item==null||adapter==null?null:adapter.Charge(item);if(charge.HasValue)lightFill.fillAmount=Mathf.Clamp01(charge.Value);}
        // The preview swings about 18 degrees either way on a slow sine.
        if(shopPreview!=null)shopPreview.DrawPreview(205,105,Mathf.Sin(Time.unscaledTime*.45f)*18);
    }
    /// <summary>
    /// Converts the pointer to fractional cell coordinates on the current board. Returns false with
    /// no board, no mouse, or no conversion. Results may fall outside the case, so callers
    /// range-check; halfway across a 10-wide board gives x = 5.0.
    /// </summary>
    private bool BoardPointer(Controller c,out float x,out float y)
    {
        x=y=0;if(itemsRoot==null||Mouse.current==null||!RectTransformUtility.ScreenPointToLocalPointInRectangle(itemsRoot,Mouse.current.position.ReadValue(),null,out var board))return false;
        Vector2 origin=caseOrigin;
        var first=CaseModel.CenteredCell(0,0,c.State.CaseWidth,c.State.CaseHeight,origin);
        var last=CaseModel.CenteredCell(c.State.CaseWidth,c.State.CaseHeight,c.State.CaseWidth,c.State.CaseHeight,origin);
        // y is measured downward from the first row, matching item Y values.
        x=(board.x-first.x)/(last.x-first.x)*c.State.CaseWidth;y=(first.y-board.y)/(first.y-last.y)*c.State.CaseHeight;return true;
    }
    private void DrawGhost(Controller c)
    {
        // Does nothing unless an item is carried and its ghost has been built.
        if(moving==null||ghostRect==null||ghostImage==null)return;
        // A request with no answer after 2 s is given up: the ghost is released and an error sound
        // plays.
        if(placementPending&&Time.unscaledTime>placedAt+2f){placementPending=false;UiAudio.Play("error");}
        // owned is the real item the move refers to, taken from the slot or from movingIndex.
        var s=c.State;var owned=InventoryActions.MovingItem(s,movingIndex,movingFromLight);
        // If that item is gone or another item has taken its index, the move is abandoned.
        if(owned==null||owned.CaseId!=moving.CaseId){CancelMove();return;}
        // The ghost hides over the flashlight slot, where a click equips rather than places.
        ghostRect.gameObject.SetActive(!OverLight());
        // While waiting for the server, the last requested cell stays in place.
        if(!placementPending&&BoardPointer(c,out float x,out float y)){var (sx,sy)=CasePointerRules.Snap(x,y,moving.Size.Item1,moving.Size.Item2);moving.X=sx;moving.Y=sy;}
        // The ghost covers the item's footprint at its snapped cell, converted exactly as Animate
        // converts case items.
        Vector2 from=CaseModel.CenteredCell(moving.X,moving.Y,s.CaseWidth,s.CaseHeight,caseOrigin);
        Vector2 to=CaseModel.CenteredCell(moving.X+moving.Size.Item1,moving.Y+moving.Size.Item2,s.CaseWidth,s.CaseHeight,caseOrigin);
        ghostRect.anchoredPosition=new Vector2(320+from.x,-240+from.y);ghostRect.sizeDelta=new Vector2(to.x-from.x,from.y-to.y);
        // Items from the flashlight slot need a free area. Case items may also swap; herb drags
        // pass false for that last flag, which turns swapping off.
        bool valid=movingFromLight?s.CanPlace(owned,moving.X,moving.Y,moving.Rotated):InventoryActions.CanMoveOrSwap(s,owned,moving.X,moving.Y,moving.Rotated,herbSourceId.Length==0);
        // Blue while combining herbs, green for a valid spot, red otherwise.
        if(ghostTint!=null)ghostTint.color=herbSourceId.Length>0?new Color(.13f,.38f,.88f,.28f):valid?new Color(.35f,.65f,.30f,.35f):new Color(.8f,.12f,.08f,.40f);
        ghostImage.DrawCase(moving,s.CaseWidth,s.CaseHeight,caseOrigin);
    }
    private void HoverName(Controller c)
    {
        // Skipped until the case caption exists.
        if(caseCaption==null)return;
        // While carrying, the caption names the carried item.
        if(moving!=null){caseCaption.text=ItemNames.Display(moving.Kind)+(moving.ThermalScope?" [Infrared]":"");return;}
        int found=-1;
        // Over an open command box or overlay, hover picking is skipped, so the caption falls back
        // to the selection.
        if(commandBox!=null&&RectTransformUtility.RectangleContainsScreenPoint(commandBox,Mouse.current!=null?Mouse.current.position.ReadValue():new Vector2(-100000,-100000),null)){}
        else if(BoardPointer(c,out var x,out var y)&&x>=0&&y>=0&&x<c.State.CaseWidth&&y<c.State.CaseHeight)found=c.State.Items.FindIndex(i=>x>=i.X&&y>=i.Y&&x<i.X+i.Size.Item1&&y<i.Y+i.Size.Item2);
        // An item under the pointer takes priority over the selected one; the caption is empty
        // when neither applies.
        int shown=found>=0?found:selected;caseCaption.text=shown>=0&&shown<c.State.Items.Count?ItemNames.Display(c.State.Items[shown].Kind)+(c.State.Items[shown].ThermalScope?" [Infrared]":""):"";
    }
    /// <summary>
    /// Board mouse input in priority order: herb drag, combine dialog, right-click cancel, dropping
    /// on the flashlight slot, clicks on widgets, placement, then selection.
    /// </summary>
    private void PointerInput(Controller c)
    {
        var mouse=Mouse.current;if(mouse==null)return;
        // Herb dragging has its own handler and nothing below runs.
        if(herbSourceId.Length>0){HerbDrag(c,mouse);return;}
        if(combineId.Length>0)
        {
            // Right click only cancels the combine dialog; its buttons handle everything else.
            if(mouse.rightButton.wasPressedThisFrame){combineId="";stamp="";UiAudio.Play("cancel");}
            return;
        }
        // Right click drops the carried item, or else closes the command or light menu, and clears
        // double-click tracking.
        if(mouse.rightButton.wasPressedThisFrame){lastClicked=-1;if(moving!=null){UiAudio.Play("cancel");CancelMove();}else if(commands||lightMenu){lightMenu=false;commands=shortcuts=false;stamp="";UiAudio.Play("cancel");}return;}
        if(!mouse.leftButton.wasPressedThisFrame)return;
        // Dropping a carried item on the flashlight slot equips it there or returns the flashlight.
        if(moving!=null&&OverLight())
        {
            // Clicking the slot while carrying the flashlight just puts it back.
            if(movingFromLight){CancelMove();return;}
            // Only native items that qualify for the slot can be dropped there.
            if(!moving.IsNative||!FlashlightEquipment.Eligible(NativeInventory.Resolve(moving.NativeId))){UiAudio.Play("error");return;}
            Session.Request("flashlightequip",0,default,moving.CaseId);CancelMove();return;
        }
        // Ignore clicks on any Unity button before treating them as board clicks.
        if(UnityEngine.EventSystems.EventSystem.current!=null)
        {
            // The widget under the pointer is found by raycasting all UI.
            pointerHits.Clear();UnityEngine.EventSystems.EventSystem.current.RaycastAll(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current){position=mouse.position.ReadValue()},pointerHits);
            // A topmost hit inside a Button means the button's own handler will run, so the board
            // ignores the click.
            if(pointerHits.Count>0&&pointerHits[0].gameObject.GetComponentInParent<Button>()!=null)return;
        }
        // Clicks on the storage list or an open command box also never reach the board.
        if(storagePanel!=null&&RectTransformUtility.RectangleContainsScreenPoint(storagePanel,mouse.position.ReadValue()))return;
        if(commandBox!=null&&RectTransformUtility.RectangleContainsScreenPoint(commandBox,mouse.position.ReadValue()))return;
        if(!BoardPointer(c,out var x,out var y))return;
        if(moving!=null)
        {
            // A placement waiting for an answer, or one within the last 0.15 s, blocks the next
            // click.
            if(placementPending||Time.unscaledTime<placedAt)return;
            var owned=InventoryActions.MovingItem(c.State,movingIndex,movingFromLight);
            // The carried item must still be the same real item.
            if(owned==null||owned.CaseId!=moving.CaseId){CancelMove();UiAudio.Play("error");return;}
            // The spot is checked before sending, so an invalid cell plays an error and keeps the
            // ghost.
            if(!(movingFromLight?c.State.CanPlace(owned,moving.X,moving.Y,moving.Rotated):InventoryActions.CanMoveOrSwap(c.State,owned,moving.X,moving.Y,moving.Rotated)))
            {UiAudio.Play("error");return;}
            // Blocks further clicks until the result arrives or DrawGhost's 2 s timeout fires.
            placementPending=true;placedAt=Time.unscaledTime+.15f;
            // The target cell and rotation travel as a Vector3: x, y, and 1 for rotated.
            if(movingFromLight)Session.Request("flashlightplace",0,new Vector3(moving.X,moving.Y,moving.Rotated?1:0),moving.CaseId);
            else Session.Request("move",movingIndex,new Vector3(moving.X,moving.Y,moving.Rotated?1:0),"place:"+moving.CaseId);
            return;
        }
        // A click outside the case closes the command menu.
        if(x<0||y<0||x>=c.State.CaseWidth||y>=c.State.CaseHeight){commands=shortcuts=false;stamp="";return;}
        int i=c.State.Items.FindIndex(it=>x>=it.X&&y>=it.Y&&x<it.X+it.Size.Item1&&y<it.Y+it.Size.Item2);
        // A click on an empty cell also closes it.
        if(i<0){commands=shortcuts=false;stamp="";return;}
        // A second click on the same item within 0.35 s picks it up.
        bool doubleClick=i==lastClicked&&Time.unscaledTime-clickedAt<=.35f;
        selected=i;lastClicked=i;clickedAt=Time.unscaledTime;
        shortcuts=false;
        // lastClicked is reset so a third quick click does not count as another double click.
        if(doubleClick){lastClicked=-1;BeginMove();}
        else{commands=true;commandItemId=c.State.Items[i].CaseId;}
        UiAudio.Play("confirm");
        stamp="";
    }
    private static bool CanMixHerbs(CaseItem source,CaseItem target)
    {
        // Two different, non-native, unlocked, non-empty items whose kinds have a combination
        // result.
        return source!=null&&target!=null&&source.CaseId!=target.CaseId&&!source.IsNative&&!target.IsNative&&!source.Locked&&!target.Locked&&source.Count>0&&target.Count>0&&OriginalPickupRules.Combine(source.Kind,target.Kind).Length>0;
    }
    /// <summary>
    /// Click handling while an herb is carried for combining: a right click or no remaining partner
    /// cancels; clicking a partner mixes; clicking an empty valid cell moves the herb and keeps the
    /// drag going.
    /// </summary>
    private void HerbDrag(Controller c,Mouse mouse)
    {
        if(mouse.rightButton.wasPressedThisFrame){UiAudio.Play("cancel");CancelMove();return;}
        var items=c.State.Items;int sourceIndex=items.FindIndex(item=>item.CaseId==herbSourceId);
        var source=sourceIndex>=0?items[sourceIndex]:null;
        // Once no item can mix with the source any more, herb mode ends.
        if(!items.Any(item=>CanMixHerbs(source,item))){CancelMove();return;}
        if(moving==null){CancelMove();return;}
        // The same mouse event that starts drag mode must not immediately finish it.
        if(Time.frameCount==combineStartedFrame||placementPending||!mouse.leftButton.wasPressedThisFrame)return;
        if(!BoardPointer(c,out var x,out var y)||x<0||y<0||x>=c.State.CaseWidth||y>=c.State.CaseHeight)return;
        int targetIndex=items.FindIndex(item=>x>=item.X&&y>=item.Y&&x<item.X+item.Size.Item1&&y<item.Y+item.Size.Item2);
        var target=targetIndex>=0?items[targetIndex]:null;
        // Clicking the herb itself cancels.
        if(targetIndex==sourceIndex){CancelMove();return;}
        // The request lists the clicked target first, then the carried source.
        if(CanMixHerbs(source,target)){CancelMove();Session.Request("mix",0,default,target.CaseId+"|"+source.CaseId);return;}
        // Any other occupied cell, or an invalid spot, is refused; swapping is not allowed here.
        if(target!=null||!InventoryActions.CanMoveOrSwap(c.State,source,moving.X,moving.Y,moving.Rotated,false)){UiAudio.Play("error");return;}
        placementPending=true;placedAt=Time.unscaledTime+.15f;
        // The move request is tagged combineplace rather than place.
        Session.Request("move",sourceIndex,new Vector3(moving.X,moving.Y,moving.Rotated?1:0),"combineplace:"+source.CaseId);
    }
    /// <summary>
    /// One shop row. The meaning of Index depends on Action, such as a weapon, gem or food index,
    /// or a supply position plus 1000; Payload carries an item id where one is needed.
    /// </summary>
    private sealed class Offer{public int Index,Price;public bool Available,Discounted;public string Name="",Art="",Action="buy",Suffix="",Payload="";public int Count=1;}
    /// <summary>
    /// Builds the rows for the current page: the sell page lists owned add-ons, food, gems and
    /// ammo; the buy and tune pages list weapons, the tune page adds knives, and the buy page adds
    /// extra goods. Only the buy list is reordered by BuyPriority.
    /// </summary>
    private List<Offer> Offers(Controller c)
    {
        var s=c.State;var list=new List<Offer>();
        // Trades are only available when the local player can trade with the merchant where the
        // player stands.
        bool merchantPlaced=Controller.Player is PlayerControllerB placed&&MerchantWorld.CanTrade(placed);
        if(shopPage==2)
        {
            // Add-on items with a sale price.
            foreach(var definition in GameApi.CustomItems)if(definition.SellPrice>0&&s.Count(definition.Id)>0)
                list.Add(new Offer{Name=definition.Id,Art=UiArt.Item(definition.Id)??"",Action="addonsell",Payload=definition.Id,Price=ContentRules.SalePrice(definition.SellPrice,s.SaleUpgrades,GameplaySettings.Current.NonRE4Content),Suffix=" ×"+s.Count(definition.Id),Available=merchantPlaced});
            for(int i=0;i<FoodSaleRules.Kinds.Length;i++){string item=FoodSaleRules.Kinds[i];if(s.Count(item)>0)list.Add(new Offer{Name=item,Art=UiArt.Item(item)??"",Index=i,Action="sellfood",Price=ContentRules.SalePrice(FoodSaleRules.Price(item),s.SaleUpgrades,GameplaySettings.Current.NonRE4Content),Suffix=" ×"+s.Count(item),Available=merchantPlaced});}
            for(int i=0;i<GemRules.All.Length;i++)
            {
                var gem=GemRules.All[i];
                if(s.Count(gem.Kind)>0)list.Add(new Offer{Name=gem.Kind,Art=gem.Icon,Index=i,Action="sell",Price=ContentRules.SalePrice(gem.Value,s.SaleUpgrades,GameplaySettings.Current.NonRE4Content),Suffix=" x"+s.Count(gem.Kind),Available=merchantPlaced&&s.Count(gem.Kind)>0});
            }
            for(int i=0;i<ShopRules.SellAmmo.Length;i++)
            {
                string item=ShopRules.SellAmmo[i];int count=ShopRules.AmmoCount(s,item);
                // Ammo is sold as the whole owned amount, valued at count times the buy price
                // before SalePrice: 30 rounds at 10 each start from 300.
                if(count>0)list.Add(new Offer{Name=item,Art=UiArt.Item(item)??"",Index=i,Action="sellammo",Price=ContentRules.SalePrice((long)count*ShopRules.AmmoBuyPrice(item),s.SaleUpgrades,GameplaySettings.Current.NonRE4Content),Suffix=" ×"+count+" (all)",Available=merchantPlaced});
            }
            return list;
        }
        for(int i=0;i<WeaponSpec.All.Length;i++)
        {
            // The buy page skips weapons with no price; the tune page lists only owned weapons.
            var w=WeaponSpec.All[i];if(ShopRules.Price(i)<0&&shopPage==0)continue;if(shopPage==1&&!s.Owns(i))continue;
            // On the buy page a weapon already owned is listed but unavailable.
            list.Add(new Offer{Name=w.Name,Art=UiArt.Item(w.Name)??w.Name.ToLowerInvariant(),Index=i,Price=MedallionRules.WeaponPrice(s,i),Discounted=s.Medallions.Discounts.Contains(w.Name),Available=merchantPlaced&&(shopPage==1||!s.Owns(i))});
        }
        // Only non-disposable knives in the case can be tuned.
        if(shopPage==1)foreach(var knife in s.Items.Where(i=>KnifeRules.Is(i)&&!KnifeRules.Disposable(i.Kind)))list.Add(new Offer{Name=knife.Kind,Art=KnifeRules.Get(knife.Kind).Icon,Action="knifetune",Payload=knife.CaseId,Available=merchantPlaced});
        if(shopPage==0)
        {
            for(int i=0;i<KnifeRules.All.Length;i++)
            {
                var knife=KnifeRules.All[i];int price=MedallionRules.KnifePrice(s,knife.Name);
                // A negative price means the knife is not sold.
                if(price>=0)list.Add(new Offer{Name=knife.Name,Action="buyknife",Index=i,Price=price,Art=knife.Icon,Discounted=s.Medallions.Discounts.Contains(knife.Name),Available=merchantPlaced});
            }
            // Add-on items that are not weapons use their registered merchant price.
            foreach(var custom in GameApi.CustomItems)if(!GameApi.TryGetWeapon(custom.Id,out _)&&custom.PurchasePrice is int customPrice)
                list.Add(new Offer{Name=custom.Id,Art=UiArt.Item(custom.Id)??"",Action="addonbuy",Payload=custom.Id,Price=customPrice,Available=merchantPlaced});
            list.Add(new Offer{Name=ThermalScopes.Kind,Action="buyscope",Price=ThermalScopes.Price,Art=UiArt.Item(ThermalScopes.Kind)??"",Available=merchantPlaced});
            list.Add(new Offer{Name="Yellow herb",Action="buyherb",Index=0,Price=MedallionRules.HerbPrice(s,0),Art=UiArt.Item("Yellow herb")??"",Available=merchantPlaced});
            // The blue herb is only sold when extra content is enabled.
            if(GameplaySettings.Current.NonRE4Content)list.Add(new Offer{Name="Blue herb",Action="buyherb",Index=1,Price=MedallionRules.HerbPrice(s,1),Art=UiArt.Item("Blue herb")??"",Available=merchantPlaced});
            list.Add(new Offer{Name="First aid spray",Action="buyspray",Count=1,Price=5000,Available=merchantPlaced&&NativeDropRules.SprayAvailable(s.SprayPurchasedDay,MerchantStock.Day),Art=UiArt.Item("First aid spray")??""});
            if(!s.TacticalVest)list.Add(new Offer{Name="Tactical Vest",Action="vest",Price=ShopRules.TacticalVestPrice,Available=merchantPlaced});
            foreach(var name in WeaponSpec.Supplies)if(ShopRules.SupplyAvailable(s,name))
                list.Add(new Offer{Name=name,Count=ShopRules.SupplyCount(name),Art=UiArt.Item(name)??"",Index=Array.IndexOf(WeaponSpec.Supplies,name)+1000,Price=ShopRules.SupplyPrice(name),Available=merchantPlaced});
            for(int i=0;i<WeaponSpec.All.Length;i++)if(ShopRules.CanRefillRocket(s,i))list.Add(new Offer{Name=WeaponSpec.All[i].Name,Suffix=" +1 rocket",Index=i,Price=ShopRules.RocketRefillPrice,Action="refill",Available=merchantPlaced});
            // The case name follows width: under 12 gives M, 12 or 13 gives L, otherwise XL; no
            // upgrade is sold once the width reaches 15.
            list.Add(new Offer{Name=s.CaseWidth<12?"Attache Case M":s.CaseWidth<14?"Attache Case L":"Attache Case XL",Index=0,Price=ShopRules.CasePrice(s.CaseWidth),Action="case",Available=merchantPlaced&&s.CaseWidth<15});
        }
        return shopPage==0?list.OrderBy(o=>ShopRules.BuyPriority(o.Name,o.Action)).ToList():list;
    }
    /// <summary>
    /// Five knife rows. Row 0 maps to category 0, power; row 1 to 1, durability; row 2 to none,
    /// attack speed, shown only; row 3 to 3, repair; row 4 to 2, exclusive. A negative price
    /// disables the row's button and shows the row's terminal text.
    /// </summary>
    private void KnifeTunePanel(Transform p,Controller c,Offer offer)
    {
        var knife=c.State.Items.FirstOrDefault(i=>i.CaseId==offer.Payload&&KnifeRules.Is(i));if(knife==null)return;
        var spec=KnifeRules.Get(knife.Kind);
        for(int i=0;i<5;i++)
        {
            int category=i==4?2:i==3?3:i==1?1:i==0?0:-1;
            float y=305+i*18;int price=category<0?-1:KnifeRules.Quote(c.State,knife,category);
            string name=i==3?"Repair":i==2?"Attack Speed":i==1?"Durability  Lv "+(knife.KnifeDurabilityLevel+1):i==0?"Power  Lv "+(knife.KnifePower+1):"Exclusive";
            // Upgradeable rows show the current value and, when priced, the next level's value
            // after an arrow.
            string value=i==3?knife.KnifeDurability.ToString("0.#")+" / 100":i==2?KnifeRules.Speed(knife).ToString("0.00"):i==1?(!spec.Unbreakable?KnifeRules.Rating(knife).ToString("0.0")+(price>=0?" → "+spec.Durability[knife.KnifeDurabilityLevel+1].ToString("0.0"):""):"Unbreakable"):i==0?KnifeRules.Power(knife).ToString("0.00")+(price>=0?" → "+spec.Power[knife.KnifePower+1].ToString("0.00"):""):(!spec.PowerExclusive?"Attack speed ×1.5":"Power ×2");
            Button(p,name,38,y,208,18,()=>Session.Request("knifetune",category,default,knife.CaseId),offer.Available&&price>=0);
            Label(p,price>=0?price.ToString("N0")+" PTAS":i==3?"Full":i==2?"":i==1&&spec.Unbreakable?"":i==4?(knife.KnifeExclusive?"Purchased":"Max upgrades first"):"Maximum",260,y,155,18,16);
            Label(p,value,425,y,172,18,14);
        }
    }
    private void ConfirmOffer(Controller c,Offer offer)
    {
        // Only one confirmation at a time, never for unavailable offers and never on the tune
        // page.
        if(confirm || !offer.Available||shopPage==1)return;
        // Weapon purchases on the buy page pass the weapon's item id for the merchant's intro
        // line; others pass -1.
        confirm=true;int weaponForIntro=shopPage==0&&offer.Action=="buy"&&offer.Index>=0&&offer.Index<WeaponSpec.All.Length?WeaponSpec.All[offer.Index].ItemId:-1;
        MerchantDialogue.Prompt(offer.Price,c.State.Pesetas,weaponForIntro,shopPage==0);
    }
    private void SelectOffer(int index)
    {
        // Moving to another row withdraws a pending confirmation.
        if(shopItem!=index)confirm=false;
        shopItem=index;stamp="";
    }
    private void OpenPage(int page)
    {
        // The server is told which page opened; page state and the slide animation restart.
        Session.Request("merchanttab",page);shopPage=page;pageFrame=0;shopItem=scroll=0;confirm=false;stamp="";
    }
    private void Shop(Transform p,Controller c)
    {
        // Background art drawn dimmed.
        UiArt.Image(p,"original/3c000001/000e",0,60,640,360,new Color(.45f,.42f,.45f));
        // Several nodes of the shop frame are hidden for every page.
        shopFrame=new OriginalUi(p,"shop_1","shop_textures");shopFrame.Hide(82,86,87);foreach(int n in new[]{94,92,95})shopFrame.Nodes[n].Visible=false;
        // The page chooser shows invisible hotspots over the authored page art and returns before
        // any list is built.
        if(shopPage<0)
        {
            // Page selection: invisible hotspots over the original page art.
            Button(p,"",173,188,88,56,()=>OpenPage(2));
            Button(p,"",276,188,88,56,()=>OpenPage(0));
            Button(p,"",381,188,88,56,()=>OpenPage(1));
            UiArt.Image(p,"tune_up",397,202,56,28,Ink);
            Button(p,"",276,237,88,56,()=>c.SetMenu(false,false));
            // Without a medallion reward the label is a large single-line welcome; a reward uses a
            // taller, smaller, wrapped label.
            var label=Label(p,medallionReward.Length==0?"Welcome!":"Medallion rewards:\n"+medallionReward,40,medallionReward.Length==0?318:305,560,medallionReward.Length==0?40:100,medallionReward.Length==0?26:18);label.alignment=TextAlignmentOptions.Center;label.enableWordWrapping=true;label.enableAutoSizing=true;label.fontSizeMin=12;label.fontSizeMax=medallionReward.Length==0?26:18;label.margin=new Vector4(8,5,8,5);
            return;
        }
        shopFrame.Mark(80).Visible=false;
        // Preserve shop_3's original panel/text; only reveal the
        // Buy/Sell/Tune slice that belongs to the selected merchant page.
        shopDetail=new OriginalUi(p,"shop_3","shop_textures");
        // Only nodes numbered 0 or 3 stay visible, plus the mark for the current page.
        foreach(var node in shopDetail.Nodes.Values)node.Visible=node.Data.number==3||node.Data.number==0;
        shopDetail.Mark(shopPage==2?17:shopPage==1?16:18).Visible=true;
        // shop_2 carries the list rows and the cursor.
        shopList=new OriginalUi(p,"shop_2","shop_textures");foreach(var node in shopList.Nodes.Values)if(node.Data.parent==255&&node.Data.number!=3)node.Visible=false;foreach(var node in shopList.Nodes.Values)if(node.Data.level>=2)node.Visible=false;
        shopRows=Center("Merchant list interaction",p);var rows=shopRows;
        var offers=Offers(c);
        // Sale rows also need the resulting total to fit in the pesetas counter.
        foreach(var offer in offers)if(offer.Action=="sell"||offer.Action=="sellfood"||offer.Action=="sellammo")offer.Available&=ContentRules.CanCredit(c.State.Pesetas,offer.Price);
        if(offers.Count==0)
        {
            Label(p,"No items available.",255,149,340,30,22);
            Button(p,"[Esc] Back",485,shopPage==1?447:382,130,30,()=>Back());
            return;
        }
        // Keeps the selection inside the list and the five-row window around it: with shopItem 7
        // and scroll 0, scroll becomes 3.
        shopItem=Mathf.Clamp(shopItem,0,offers.Count-1);scroll=Mathf.Clamp(scroll,Mathf.Max(0,shopItem-4),shopItem);
        // The window then never runs past the end; with 6 offers scroll is at most 1.
        scroll=Mathf.Min(scroll,Mathf.Max(0,offers.Count-5));
        var selectedOffer=offers[shopItem];
        for(int i=0;i<5;i++)
        {
            // List marks 64 to 68 back the five visible rows.
            int index=scroll+i;shopList.Mark(64+i).Visible=index<offers.Count;
            if(index<offers.Count)
            {
                // Clicking the selected row opens the confirmation; clicking another only selects
                // it.
                var offer=offers[index];var b=Button(rows,ItemNames.Display(offer.Name)+offer.Suffix+(offer.Count>1?" ×"+offer.Count:""),260,138+i*29,230,26,()=>{if(shopItem==index)ConfirmOffer(c,offer);else SelectOffer(index);},offer.Available);
                var price=Label(rows,shopPage==1?"":offer.Price.ToString("N0"),489,138+i*29,124,26,21);price.alignment=TextAlignmentOptions.Right;
                if(offer.Discounted){price.color=Color.yellow;b.GetComponentInChildren<TextMeshProUGUI>().color=Color.yellow;}
            }
        }
        // The cursor moves 29 units per row below the top of the window.
        shopList.Mark(63).Position=new Vector3(-66,101-(shopItem-scroll)*29,0);
        // Scroll arrows only for lists longer than the visible rows.
        if(offers.Count>5)
        {
            Button(p,"▲",607,133,28,26,()=>SelectOffer(Math.Max(0,shopItem-1)));
            Button(p,"▼",607,270,28,26,()=>SelectOffer(Math.Min(offers.Count-1,shopItem+1)));
        }
        // Case and vest offers have no item preview.
        if(selectedOffer.Action!="case"&&selectedOffer.Action!="vest")
        {
            var preview=UiArt.Rect("Original item preview",p,25,104,205,105);
            // The preview shows the offer's item at its sale count.
            shopPreview=new InventoryImage(preview,new CaseItem(selectedOffer.Name,selectedOffer.Count),true);
        }
        Label(p,ItemNames.Display(selectedOffer.Name),25,245,210,30,24);
        if(shopPage==1)
        {
            if(selectedOffer.Action=="knifetune")
            {
                KnifeTunePanel(p,c,selectedOffer);
            }
            else
            {
            int weapon=selectedOffer.Index;var s=c.State;
            for(int row=0;row<4;row++)
            {
                // Tune rows map 0 to firepower, 1 to firing speed, 2 to reload speed and 3 to
                // capacity.
                int category=row==2?2:row==1?1:row==0?0:3;
                int level=category==2?s.ReloadLevel[weapon]:category==1?s.SpeedLevel[weapon]:category==0?s.PowerLevel[weapon]:s.CapacityLevel[weapon];
                // Once the weapon's exclusive upgrade is bought, no further tuning is priced.
                int price=s.HasExclusive(weapon)?-1:MedallionRules.UpgradePrice(s,WeaponTunes.Price(weapon,category,level));
                float y=305+row*18;
                string name=category==2?"Reload Speed":category==1?"Firing Speed":category==0?"Firepower":"Capacity";string method=category==2?"reloadupgrade":category==1?"speed":category==0?"power":"capacity";
                // The displayed level is capped at the category maximum and shown 1-based.
                Button(p,name+"  Lv "+(Math.Min(level,WeaponTunes.Maximum(weapon,category))+1),38,y,208,18,()=>Session.Request(method,weapon),selectedOffer.Available&&price>=0);
                Label(p,price>=0?price.ToString("N0")+" PTAS":"Maximum",260,y,155,18,18);
                // For weapon index 15, firepower is shown as blast radius in metres, with the next
                // level adding 4; other weapons show damage.
                double current=category==2?s.ReloadTime(weapon):category==1?s.Interval(weapon):category==0?(weapon==15?s.BlastRadius(weapon):ShopDescriptions.Damage(s.PowerExact(weapon),2,4)):s.Capacity(weapon);
                double next=category==2?WeaponTunes.Reload(weapon,level+1):category==1?WeaponTunes.Interval(weapon,level+1):category==0?(weapon==15?s.BlastRadius(weapon)+4:ShopDescriptions.Damage(WeaponTunes.Power(weapon,level+1),2,4)):WeaponTunes.Capacity(weapon,level+1);
                Label(p,current.ToString("0.###")+(price>=0?" → "+next.ToString("0.###"):"")+(category==1||category==2?" s":category==0&&weapon==15?" m":""),425,y,172,18,16);
            }int exclusivePrice=MedallionRules.UpgradePrice(s,WeaponTunes.ExclusivePrice(weapon));
            // The exclusive row appears only when the weapon has a valid exclusive price.
            if(exclusivePrice>=0){Button(p,s.HasExclusive(weapon)?"Exclusive purchased":"Exclusive",38,379,208,18,()=>Session.Request("exclusive",weapon),selectedOffer.Available&&s.CanExclusive(weapon));Label(p,s.HasExclusive(weapon)?"":exclusivePrice.ToString("N0")+" PTAS",260,379,155,18,17);Label(p,WeaponTunes.ExclusiveDescription(weapon),425,379,172,18,12);}
            }
        }
        else Button(p,shopPage==2?"Sell":"Buy",30,318,175,35,()=>ConfirmOffer(c,selectedOffer),selectedOffer.Available);
        int weaponIndex=Array.FindIndex(WeaponSpec.All,w=>w.Name==selectedOffer.Name);
        // Weapon offers, except rocket refills, get the weapon description; everything else gets
        // the item description.
        var desc=weaponIndex>=0&&selectedOffer.Action!="refill"?ShopDescriptions.Weapon(c.State,weaponIndex,DamageScale.GunMultiplier,DamageScale.DamageDivisor):ShopDescriptions.Item(selectedOffer.Name,selectedOffer.Action,selectedOffer.Count,c.State);
        // The tune page leaves the description empty; other pages show it beside the preview.
        var detail=Label(p,shopPage==1?"":desc,shopPage==1?40:260,shopPage==1?402:300,shopPage==1?550:335,shopPage==1?16:74,shopPage==1?12:14);
        // The description wraps and shrinks between sizes 10 and 14 to fit its box.
        detail.enableWordWrapping=true;detail.enableAutoSizing=true;detail.fontSizeMin=10;detail.fontSizeMax=14;detail.margin=new Vector4(8,5,8,5);detail.alignment=TextAlignmentOptions.TopLeft;
        var player=Controller.Player;
        // Away from the merchant, the description is replaced by a message directing the player to
        // the merchant.
        if(player!=null&&!MerchantWorld.CanTrade(player))detail.text="Visit the Merchant at the Company to trade.";
        Button(p,"[Esc] Back",485,shopPage==1?447:382,130,30,()=>Back());
        if(confirm)
        {
            var box=UiArt.Rect("Confirm transaction",p,175,258,330,105);UiArt.Image(box,null,0,0,330,105,new Color(.02f,.02f,.018f,.98f));
            Label(box,shopPage==2?"Sell this item, stranger?":"Is that all, stranger?",12,6,310,35,24);
            // Yes sends the offer's action with its Index and Payload, so each Action must agree
            // with the meaning of those fields.
            Button(box,"Yes",45,53,100,36,()=>{Session.Request(selectedOffer.Action,selectedOffer.Index,default,selectedOffer.Payload);confirm=false;},selectedOffer.Available);Button(box,"No",185,53,100,36,()=>confirm=false);
        }
    }
    private void KeyboardInput(Controller c)
    {
        // Does nothing when no keyboard is present.
        var keyboard=Keyboard.current;if(keyboard==null) return;
        // The whole handler is skipped in any frame the Inventory binding is pressed.
        if(ModBindings.Pressed("Inventory")) return;
        // Sounds play before the checks below, so a key can sound even when it does nothing.
        if(keyboard.enterKey.wasPressedThisFrame)UiAudio.Play("confirm");
        else if(ModBindings.Pressed("Rotate")||keyboard.tabKey.wasPressedThisFrame||keyboard.downArrowKey.wasPressedThisFrame||keyboard.upArrowKey.wasPressedThisFrame||(Mouse.current?.scroll.ReadValue().y??0)!=0)UiAudio.Play("move");
        if(c.CaseOpen)
        {
            // No case action may occur while an herb is being combined.
            if(herbSourceId.Length>0)return;
            // The wheel moves the storage list one row at a time, only when nothing is carried.
            float scrollClick=Mouse.current?.scroll.ReadValue().y??0;if(SharedStorage.Open&&scrollClick!=0&&moving==null){storageScroll=Math.Clamp(storageScroll+(scrollClick>0?-1:1),0,Math.Max(0,SharedStorage.Data.Items.Count-6));stamp="";}
            // Rotate needs a selection or a carried flashlight. A carried item flips its own
            // Rotated locally unless a placement is pending; otherwise the server is asked to
            // rotate the selected item in place.
            if(ModBindings.Pressed("Rotate")&&(selected>=0||movingFromLight))
            {
                if(moving!=null&&!placementPending)moving.Rotated=!moving.Rotated;
                else if(moving==null&&selected>=0&&selected<c.State.Items.Count)Session.Request("move",selected,default,"rotate:"+c.State.Items[selected].CaseId);
            }
            // While carrying, Enter and Tab do nothing.
            if(moving!=null)return;
            // Enter toggles the command menu and records or clears which item it belongs to.
            if(keyboard.enterKey.wasPressedThisFrame&&selected>=0&&selected<c.State.Items.Count)
            {commands=!commands;commandItemId=commands?c.State.Items[selected].CaseId:"";stamp="";}
            // Tab cycles the selection with wraparound: at the last of 5 items it returns to 0.
            if(keyboard.tabKey.wasPressedThisFrame&&c.State.Items.Count>0)
            {selected=(selected+1)%c.State.Items.Count;commands=false;stamp="";}
        }
        else if(shopPage>=0)
        {
            // Arrows and the wheel move the selection within 0 to count-1; Enter opens the
            // confirmation for the selected offer.
            int count=Offers(c).Count;
            if(keyboard.downArrowKey.wasPressedThisFrame)SelectOffer(Math.Min(Math.Max(0,count-1),shopItem+1));
            if(keyboard.upArrowKey.wasPressedThisFrame)SelectOffer(Math.Max(0,shopItem-1));
            if(keyboard.enterKey.wasPressedThisFrame){var offers=Offers(c);if(shopItem>=0&&shopItem<offers.Count)ConfirmOffer(c,offers[shopItem]);stamp="";}
            float wheelDelta=Mouse.current?.scroll.ReadValue().y??0;if(wheelDelta!=0)SelectOffer(Mathf.Clamp(shopItem+(wheelDelta>0?-1:1),0,Math.Max(0,count-1)));
        }
    }
    public void Dispose()
    {
        // Releases textures, meshes and both canvases and clears Instance, so Ready is false until
        // a new menu creates them again.
        FlashlightSilhouette.Clear();
        ClearTreasureArt();if(treasureSpotlight!=null)UnityEngine.Object.Destroy(treasureSpotlight);treasureSpotlight=null;
        examineImage?.Dispose();examine?.Dispose();lightIcon?.Dispose();ghostImage?.Dispose();foreach(var item in itemMeshes)item.mesh.Dispose();itemMeshes.Clear();
        shopPreview?.Dispose();caseModel?.Dispose();if(root!=null)UnityEngine.Object.Destroy(root);root=null;rootScaler=null;rootBackdrop=null;if(ownedEvents!=null)UnityEngine.Object.Destroy(ownedEvents);ownedEvents=null;initialized=false;Instance=null;
    }
    private void OpenTreasure()
    {
        // Opening the wallet drops any carried item and menus, and clears UI focus so no case
        // button still holds it.
        CancelMove();commands=lightMenu=false;treasures=true;treasureScrollTop=0;
        UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
        stamp="";
    }
    private void CloseTreasure()
    {
        // Does nothing if the wallet is already closed.
        if(!treasures)return;
        // Dropping the row references keeps TreasurePanel from reading the scroll of a destroyed
        // list.
        treasures=false;treasureRows=null;treasureViewport=null;ResetTreasureMode();stamp="";
    }
    private bool BackFromTreasure()
    {
        // A cancelled combine or mesh preview must not also close the wallet.
        if(treasureCombining||treasureExamining){ResetTreasureMode();stamp="";}
        else CloseTreasure();
        UiAudio.Play("cancel");
        return true;
    }
    /// <summary>
    /// Leaves treasureChoice alone, so cancelling combine or examine keeps the chosen treasure.
    /// </summary>
    private void ResetTreasureMode()
    {
        treasureCombining=treasureExamining=treasureRotating=false;treasureCandidate=treasureFocus=lastTreasureClick="";
        // Pitch resets to -8, the same starting tilt the examine screen uses.
        treasureYaw=0;treasurePitch=-8;
    }
    private void ClearTreasureArt()
    {
        treasurePreview?.Dispose();treasurePreview=null;
        treasureModel?.Dispose();treasureModel=null;
    }
    private static GemDefinition[] OwnedTreasures(Loadout state)
    {
        // Owned treasures in GemRules order, which fixes the list order and arrow navigation.
        return GemRules.All.Where(g=>state.Count(g.Kind)>0).ToArray();
    }
    /// <summary>
    /// Result of combining the chosen treasure with partner, or an empty string unless both are
    /// owned and TreasureCombinations defines one.
    /// </summary>
    private string TreasureResult(Loadout state,string partner)
    {
        if(state.Count(treasureChoice)==0||state.Count(partner)==0)return"";
        string result=TreasureCombinations.Result(treasureChoice,partner);
        return result.Length>0&&state.Count(result)<int.MaxValue?result:"";
    }
    /// <summary>
    /// After a combine succeeds, the new treasure becomes both the choice and the focus, so the
    /// list scrolls to it.
    /// </summary>
    internal void TreasureCombined(string result)
    {
        if(!treasures)return;
        ResetTreasureMode();
        treasureChoice=treasureFocus=result;
        stamp="";
    }
    /// <summary>
    /// Outside combine mode a click just selects. In combine mode a treasure with no result is
    /// ignored; Enter held or a second click within 0.35 s sends the combine, and a first click
    /// only marks the candidate.
    /// </summary>
    private void ChooseTreasure(Loadout state,string kind)
    {
        treasureFocus=kind;
        if(!treasureCombining){treasureChoice=kind;treasureYaw=0;treasurePitch=-8;stamp="";return;}
        if(TreasureResult(state,kind).Length==0)return;
        bool keyboardConfirm=Keyboard.current?.enterKey.isPressed==true||Keyboard.current?.numpadEnterKey.isPressed==true;
        bool doubleClick=lastTreasureClick==kind&&Time.unscaledTime-lastTreasureClickAt<=.35f;
        if(keyboardConfirm||doubleClick)
        {
            // The source is copied before ResetTreasureMode so the request uses the pair chosen at
            // click time.
            string source=treasureChoice;
            ResetTreasureMode();Session.Request("treasurecombine",0,default,source+"|"+kind);
        }
        else
        {
            lastTreasureClick=kind;treasureCandidate=kind;lastTreasureClickAt=Time.unscaledTime;
        }
        stamp="";
    }
    /// <summary>
    /// Builds the wallet above the case: the owned list, examine and combine buttons, the chosen
    /// treasure's spotlighted preview, its value, and combine hints.
    /// </summary>
    private void TreasurePanel(Transform panel,Controller c)
    {
        // The treasure screen is a dedicated overlay above the case.
        if(treasureRows!=null)treasureScrollTop=treasureRows.anchoredPosition.y;
        var state=c.State;var owned=OwnedTreasures(state);
        // If the chosen treasure is no longer owned, the first owned one is chosen, or none.
        if(!owned.Any(g=>g.Kind==treasureChoice)){ResetTreasureMode();treasureChoice=owned.FirstOrDefault()?.Kind??"";}
        var overlay=UiArt.Image(panel,null,0,0,640,480,new Color(0,0,0,.35f));
        overlay.rectTransform.anchorMin=overlay.rectTransform.anchorMax=new Vector2(.5f,.5f);overlay.rectTransform.pivot=new Vector2(.5f,.5f);overlay.rectTransform.anchoredPosition=Vector2.zero;
        // The dimming layer is sized in canvas units to cover the whole screen: 1920 x 1080 at
        // scale 3 gives 640 x 360.
        float scale=panel.GetComponentInParent<Canvas>().scaleFactor;overlay.rectTransform.sizeDelta=new Vector2(Screen.width/scale,Screen.height/scale);overlay.raycastTarget=true;
        var wallet=UiArt.Rect("Treasure wallet",panel,20,70,600,340);
        UiArt.Image(wallet,null,0,0,600,340,new Color(.059f,.069f,.069f));Border(wallet,TreasureLine);
        Label(wallet,"Treasures",16,15,138,38,28);Label(wallet,owned.Sum(g=>state.Count(g.Kind))+" owned",155,23,100,22,14).color=new Color(.73f,.70f,.61f);
        TreasureButton(wallet,"Esc - Back to case",474,18,110,29,CloseTreasure);
        UiArt.Image(wallet,null,16,62,568,.6f,TreasureLine);
        CreateTreasureList(wallet,state,owned);
        UiArt.Image(wallet,null,249,73,.6f,TreasureListHeight,TreasureLine);
        // With nothing owned, only the list and header are built.
        var item=GemRules.Get(treasureChoice);if(item==null)return;
        // Combine is enabled only if at least one owned treasure has a result with the current
        // choice.
        bool anyResult=owned.Any(g=>TreasureResult(state,g.Kind).Length>0);
        TreasureButton(wallet,treasureExamining?"Done":"Examine",263,73,157,31,()=>{treasureExamining=!treasureExamining;treasureYaw=0;treasurePitch=-8;},!treasureCombining);
        TreasureButton(wallet,treasureCombining?"Cancel":"Combine",425,73,159,31,()=>{if(treasureCombining)ResetTreasureMode();else{ResetTreasureMode();treasureCombining=true;}},anyResult||treasureCombining);
        var spotlight=UiArt.Rect("Treasure spotlight",wallet,263,106,321,110);
        var spot=spotlight.gameObject.AddComponent<RawImage>();spot.texture=TreasureSpotlight();spot.raycastTarget=false;
        treasureViewport=UiArt.Rect("Treasure specimen",wallet,263,106,321,110);
        if(treasureExamining)
        {
            // The 3D model is only tried while examining; on failure it logs and falls back to the
            // flat image.
            try{treasureModel=new ItemMesh(treasureViewport,item.Kind,true);}
            catch(Exception error){Plugin.Log("Treasure model unavailable for "+item.Kind+": "+error.Message);}
        }
        if(treasureModel==null)
        {
            var art=UiArt.Rect("Treasure art",treasureViewport,90,0,141,110);
            treasurePreview=new InventoryImage(art,new CaseItem(item.Kind,1),true);
        }
        Label(wallet,ItemNames.Display(item.Kind),263,218,217,35,20).enableWordWrapping=true;var value=Label(wallet,TreasureValue(item),480,218,104,35,17);value.alignment=TextAlignmentOptions.Right;value.color=TreasureGold;
        UiArt.Image(wallet,null,263,254,321,.6f,TreasureLine);
        if(treasureCombining)
        {
            // Shows what the marked candidate would produce.
            var result=GemRules.Get(TreasureResult(state,treasureCandidate));
            if(result!=null)Label(wallet,ItemNames.Display(result.Kind)+" - "+TreasureValue(result),263,260,321,26,15).color=TreasureGold;
            Label(wallet,"Double-click a highlighted treasure or press Enter.",263,285,321,24,13);
        }
        else if(treasureExamining)Label(wallet,"Drag to rotate",263,260,321,25,14);
    }
    private static string TreasureValue(GemDefinition item)=>item.Value.ToString("N0")+" ptas.";
    private static Button TreasureButton(Transform parent,string text,float x,float y,float w,float h,Action action,bool enabled=true)
    {
        var button=Button(parent,text,x,y,w,h,action,enabled);button.targetGraphic.color=new Color(.082f,.09f,.09f);Border((RectTransform)button.transform,TreasureLine);
        button.GetComponentInChildren<TextMeshProUGUI>().alignment=TextAlignmentOptions.Center;
        return button;
    }
    /// <summary>
    /// Builds the scrolling list of owned treasures. Rows are 39 units apart inside a rows rect at
    /// least 224 tall, so 8 treasures give 312 and a maximum scroll of 88. It restores the saved
    /// scroll and selects the focused row.
    /// </summary>
    private void CreateTreasureList(Transform wallet,Loadout state,GemDefinition[] owned)
    {
        var viewport=UiArt.Rect("Owned treasures",wallet,16,73,205,TreasureListHeight);viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color=Color.clear;
        // Inertia is off and movement clamped, so the list stops exactly where it is dragged or
        // scrolled.
        var scrollRect=viewport.gameObject.AddComponent<ScrollRect>();scrollRect.viewport=viewport;scrollRect.horizontal=false;scrollRect.vertical=true;scrollRect.movementType=ScrollRect.MovementType.Clamped;scrollRect.inertia=false;scrollRect.scrollSensitivity=TreasureRowHeight;
        var rows=treasureRows=UiArt.Rect("Treasure rows",viewport,0,0,205,Mathf.Max(TreasureListHeight,owned.Length*TreasureRowHeight));scrollRect.content=rows;
        float maxScroll=rows.rect.height-TreasureListHeight;
        if(owned.Length==0)Label(rows,"No treasures collected",4,4,195,25,16);
        Button focused=null;
        for(int i=0;i<owned.Length;i++)
        {
            var gem=owned[i];bool isChosen=gem.Kind==treasureChoice,candidate=gem.Kind==treasureCandidate;bool valid=treasureCombining&&TreasureResult(state,gem.Kind).Length>0;
            // In combine mode only rows with a result stay clickable.
            var button=Button(rows,"",1,i*TreasureRowHeight+1,202,36,()=>ChooseTreasure(state,gem.Kind),!treasureCombining||valid);
            // Transitions and navigation are disabled, so arrow keys reach TickTreasure instead of
            // moving UI focus.
            button.transition=Selectable.Transition.None;var nav=button.navigation;nav.mode=Navigation.Mode.None;button.navigation=nav;
            button.targetGraphic.color=candidate?new Color(.31f,.25f,.14f):isChosen||valid?new Color(.20f,.17f,.12f):new Color(.08f,.09f,.09f);
            Border((RectTransform)button.transform,isChosen||valid?TreasureGold:TreasureLine);
            var icon=UiArt.Image(button.transform,gem.Icon,8,3,28,30);icon.preserveAspect=true;
            var name=Label(button.transform,ItemNames.Display(gem.Kind),41,3,129,30,16);
            var quantity=Label(button.transform,"x"+state.Count(gem.Kind),166,3,30,30,13);quantity.alignment=TextAlignmentOptions.Right;
            // Rows that cannot combine are greyed out, except the chosen treasure.
            if(treasureCombining&&!valid&&!isChosen){name.color=quantity.color=new Color(.43f,.42f,.37f);icon.color=new Color(.65f,.65f,.65f,.55f);}
            // Only an interactable focused row is scrolled to and selected.
            if(gem.Kind==treasureFocus&&button.interactable)
            {
                focused=button;
                float top=i*TreasureRowHeight;
                // Keeps the focused row inside the viewport: row 7 has top 273, so the scroll is
                // held between 88 and 273, then clamped to the 0 to 88 range below.
                treasureScrollTop=Mathf.Clamp(treasureScrollTop,top+TreasureRowHeight-TreasureListHeight,top);
            }
        }
        // A positive y moves the rows up, which scrolls the list down.
        rows.anchoredPosition=new Vector2(0,Mathf.Clamp(treasureScrollTop,0,maxScroll));
        if(maxScroll>0)CreateTreasureScrollbar(wallet,scrollRect);
        if(focused!=null)UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(focused.gameObject);
        // Focus applies to a single build only.
        treasureFocus="";
    }
    /// <summary>
    /// Builds a scrollbar bound to the list, plus arrow buttons that each move the normalized
    /// position by a fifth of its range.
    /// </summary>
    private static void CreateTreasureScrollbar(Transform wallet,ScrollRect list)
    {
        // A plain dark track with an olive thumb.
        var track=UiArt.Image(wallet,null,222,88,13,194,new Color(.088f,.098f,.098f));track.raycastTarget=true;
        var bar=track.gameObject.AddComponent<Scrollbar>();
        var travel=UiArt.Rect("Treasure scrollbar travel",track.transform,2,0,9,1);travel.anchorMin=Vector2.zero;travel.anchorMax=Vector2.one;travel.offsetMin=new Vector2(2,0);travel.offsetMax=new Vector2(-2,0);
        var handle=UiArt.Image(travel,null,0,0,9,22,new Color(.51f,.47f,.37f));
        bar.handleRect=handle.rectTransform;bar.targetGraphic=handle;bar.direction=Scrollbar.Direction.BottomToTop;list.verticalScrollbar=bar;
        // Keyboard navigation is off so the bar never takes focus from the rows.
        var barNav=bar.navigation;barNav.mode=Navigation.Mode.None;bar.navigation=barNav;
        TreasureButton(wallet,"▲",222,73,13,15,()=>list.verticalNormalizedPosition=Mathf.Clamp01(list.verticalNormalizedPosition+.2f));
        TreasureButton(wallet,"▼",222,282,13,15,()=>list.verticalNormalizedPosition=Mathf.Clamp01(list.verticalNormalizedPosition-.2f));
    }
    private Texture2D TreasureSpotlight()
    {
        // The texture is created once and reused until Dispose destroys it.
        if(treasureSpotlight!=null)return treasureSpotlight;
        // A soft elliptical pool of light that fades towards its edges.
        treasureSpotlight=new Texture2D(64,32,TextureFormat.RGBA32,false)
        { wrapMode=TextureWrapMode.Clamp };
        // u and v map each pixel to -1 to 1 across the texture. Alpha is the square of 1 minus
        // u²+v², times 0.64: 0.64 at the centre, 0.36 at u 0.5, v 0, and 0 at the edges.
        var pixels=new Color[64*32];
        for(int y=0;y<32;y++)for(int x=0;x<64;x++)
        {
            float u=2f*x/63-1,v=2f*y/31-1;
            float radial=1f-Mathf.Clamp01(u*u+v*v);
            pixels[y*64+x]=new Color(.22f,.18f,.10f,radial*radial*.64f);
        }
        // Passing true makes the texture non-readable after upload, releasing its CPU-side pixel
        // copy.
        treasureSpotlight.SetPixels(pixels);treasureSpotlight.Apply(false,true);
        return treasureSpotlight;
    }
    /// <summary>
    /// Per-frame wallet input: right click backs out, dragging or the arrow keys rotate the
    /// examined model, Enter confirms a combine candidate, and the up and down arrows move between
    /// selectable treasures.
    /// </summary>
    private void TickTreasure(Controller c)
    {
        var mouse=Mouse.current;var keyboard=Keyboard.current;
        if(mouse?.rightButton.wasPressedThisFrame==true)
        {
            BackFromTreasure();return;
        }
        if(treasureExamining&&mouse!=null&&treasureViewport!=null)
        {
            // Rotation starts only if the press lands inside the viewport, and stops when the
            // button is released.
            if(mouse.leftButton.wasPressedThisFrame)
                treasureRotating=RectTransformUtility.RectangleContainsScreenPoint(treasureViewport,mouse.position.ReadValue());
            if(!mouse.leftButton.isPressed)treasureRotating=false;
            if(treasureRotating)
            {
                var delta=mouse.delta.ReadValue();
                // Mouse X spins the treasure about 144 degrees per 360 px; elevation is bounded.
                treasureYaw+=delta.x*.4f;
                treasurePitch=Mathf.Clamp(treasurePitch-delta.y*.4f,-85,85);
            }
            // Left and right arrows turn the model 12 degrees per press.
            if(keyboard?.leftArrowKey.wasPressedThisFrame==true)treasureYaw-=12f;
            if(keyboard?.rightArrowKey.wasPressedThisFrame==true)treasureYaw+=12f;
        }
        // Both previews are redrawn every frame, whether or not they rotate.
        treasureModel?.DrawPreview(321,110,treasureYaw,1,treasurePitch);treasurePreview?.DrawPreview(141,110,0);
        // Keyboard selection waits for the menu to be fully open.
        if(c.ClosingMenu||frame<12||keyboard==null)return;
        if(treasureCombining&&treasureCandidate.Length>0&&(keyboard.enterKey.wasPressedThisFrame||keyboard.numpadEnterKey.wasPressedThisFrame))
        {
            // Enter confirms the highlighted candidate only while no widget holds focus;
            // a focused button handles Enter itself.
            var events=UnityEngine.EventSystems.EventSystem.current;
            // When a widget holds focus, this handler skips the combine confirmation and lets the
            // focused button handle Enter.
            if(events==null||events.currentSelectedGameObject==null){ChooseTreasure(c.State,treasureCandidate);return;}
        }
        int arrow=keyboard.downArrowKey.wasPressedThisFrame?1:keyboard.upArrowKey.wasPressedThisFrame?-1:0;
        if(arrow==0)return;
        // In combine mode, arrows only step between treasures that have a result.
        var owned=OwnedTreasures(c.State).Where(g=>!treasureCombining||TreasureResult(c.State,g.Kind).Length>0).ToArray();
        if(owned.Length==0)return;int index=Array.FindIndex(owned,g=>g.Kind==(treasureCombining?treasureCandidate:treasureChoice));
        // Movement clamps at both ends; if the current entry is not in the list, down picks the
        // first and up the last.
        string target=owned[index<0?(arrow>0?0:owned.Length-1):Math.Clamp(index+arrow,0,owned.Length-1)].Kind;
        if(treasureCombining)treasureCandidate=target;else treasureChoice=target;
        // The target is focused so the rebuilt list scrolls to it, and click tracking is cleared
        // so the next click is not read as a double click.
        treasureFocus=target;lastTreasureClick="";stamp="";
    }
}
