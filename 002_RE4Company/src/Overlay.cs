/*
 * Draws an immediate-mode GUI overlay on a fixed 1440×900 layout that is scaled to the real
 * screen. Draw chooses what appears each frame: a status prompt while the plugin is inactive or
 * the local player is absent or dead, the case or merchant screen while a menu is open, or
 * otherwise the HUD. No screen changes the loadout itself; buttons send named requests through
 * Session.Request, and later frames show whatever Controller's State then holds. The only state
 * kept between frames is the scroll offset and the selected case item, which links item buttons to
 * the move and rotate requests.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RE4Company
{
    public sealed class Overlay
    {
        private static readonly Color Gold = new(0.83f, 0.73f, 0.49f), Green = new(0.35f, 0.65f, 0.43f), Red = new(0.72f, 0.25f, 0.22f);
        /// <summary>
        /// Built once, on the first Draw, from GUI.skin; a null title means they are not built yet.
        /// </summary>
        private GUIStyle title, body, small, button;
        private Vector2 scroll;
        /// <summary>
        /// Index into State.Items of the chosen case item, or -1 for none. It is an index, so it
        /// refers to whatever item sits at that position on later frames.
        /// </summary>
        private int selected = -1;

        private void Styles()
        {
            if (title != null) return;
            title = new(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold }; title.normal.textColor = Gold;
            body = new(GUI.skin.label) { fontSize = 18 }; body.normal.textColor = new(0.91f, 0.88f, 0.79f);
            small = new(body) { fontSize = 14, wordWrap = true };
            button = new(GUI.skin.button) { fontSize = 16 }; button.normal.textColor = Gold;
        }

        private static void Fill(Rect r, Color color)
        {
            var old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
        }

        public void Draw()
        {
            Styles();
            var oldMatrix = GUI.matrix;
            // Scales every rect below from 1440×900 to the screen. On 2880×1800 the scale is 2, so
            // x = 1125 lands at 2250. The finally block restores the old matrix even on an early
            // return or an exception.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                new Vector3(Screen.width / 1440f, Screen.height / 900f, 1));
            try
            {
                var c = Controller.Instance; var player = Controller.Player;
                // The prompt does not need the Controller. This check differs from the one below
                // only in testing Controller.Instance, so an active plugin with no controller
                // instance draws nothing at all.
                if (!Plugin.Active || player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    // Branded launch/status prompt.
                    Fill(new(24, 790, 690, 85), new(.025f, .03f, .025f, .95f));
                    GUI.Label(new(40, 799, 660, 34), "RE4 GAMEPLAY 0.55.2", body);
                    GUI.Label(new(40, 835, 660, 32), Plugin.StartupStatus, small);
                }
                if (!Plugin.Active || c == null || player == null || !player.isPlayerControlled || player.isPlayerDead)
                    return;
                // The dark fill covers the whole layout, so the menus are drawn over an opaque
                // panel. The HUD is hidden while the terminal or chat has focus.
                if (c.MenuOpen) { Fill(new(0, 0, 1440, 900), new(.025f, .03f, .025f, .96f)); if (c.CaseOpen) Case(c); else Merchant(c); }
                else if (!player.inTerminalMenu && !player.isTypingChat) Hud(c);
            }
            finally { GUI.matrix = oldMatrix; }
        }

        private void Hud(Controller c)
        {
            var player = Controller.Player; var state = c.State;
            GUI.Label(new(30, 10, 700, 30), "RE4 GAMEPLAY 0.55.2 — " + (c.Armed ? "ARMED" : "STOWED") + " — " + (Session.Connected ? "CONNECTED" : "WAITING FOR HOST"), small);
            Fill(new(1125, 730, 285, 142), new(.035f, .04f, .035f, .9f));
            GUI.Label(new(1140, 740, 240, 35), "CONDITION  /  " + player.health, body);
            Fill(new(1140, 780, 250, 9), new(.15f, .15f, .12f));
            // Width is 250 times health/100, clamped. Health 45 gives 112.5 px in green; health 20
            // draws red; health above 100 stops at the full 250 px.
            Fill(new(1140, 780, 250 * Mathf.Clamp01(player.health / 100f), 9), player.health < 30 ? Red : Green);
            GUI.Label(new(1140, 801, 260, 35), c.Armed ? WeaponSpec.All[state.Weapon].Name.ToUpperInvariant() : "WEAPON STOWED", body);
            // Loaded rounds are padded to two digits and reserve ammo to three, for example "07  /
            // 045". Reserve is counted by the current weapon's ammo kind.
            GUI.Label(new(1140, 834, 260, 30), $"{state.Loaded[state.Weapon]:00}  /  {state.Count(WeaponSpec.All[state.Weapon].Ammo):000}     {state.Pesetas:N0} ptas", small);
            if (c.Aiming)
            {
                // The crosshair turns gold while HitUntil lies in the future and is red otherwise.
                var color = c.HitUntil > Time.time ? Gold : Red;
                Fill(new(714, 449, 12, 2), color); Fill(new(719, 444, 2, 12), color);
                // For weapon index 2 only, two faint 560 px lines cross at the crosshair centre.
                if (state.Weapon == 2) { Fill(new(440, 449, 560, 1), new(.15f, .12f, .1f, .65f)); Fill(new(719, 170, 1, 560), new(.15f, .12f, .1f, .65f)); }
            }
            if (Time.time < c.ReloadUntil) GUI.Label(new(635, 535, 300, 35), "RELOADING…", body);
            if (Time.unscaledTime < c.NoticeUntil) GUI.Label(new(30, 44, 1100, 55), c.Notice, body);
            GUI.Label(new(30, 844, 1050, 40), "RMB aim  •  LMB fire  •  R reload  •  LMB knife (un-aimed)  •  Q kick  •  F light  •  H heal  •  E collect  •  F6 outfit mode  •  Tab case  •  M merchant", small);
            // Finds the nearest loot that is neither hanging nor falling, using squared distance,
            // which sorts the same as true distance. A null Director leaves nearby null.
            var nearby = Director.Instance?.World.Loot.Where(l => !l.Hanging && !l.Falling).OrderBy(l => (Director.LootPosition(l) - player.transform.position).sqrMagnitude).FirstOrDefault();
            // The prompt shows only within 2.8 units, even though the nearest item was picked
            // without any range limit.
            if (nearby != null && Vector3.Distance(Director.LootPosition(nearby), player.transform.position) < 2.8f)
                GUI.Label(new(530, 605, 480, 40), $"[E]  {nearby.Kind} ×{nearby.Count}", body);
            if (Director.Instance?.CanKick(player) == true) GUI.Label(new(650, 570, 200, 40), "[Q]  KICK", title);
            if (!Session.Connected) GUI.Label(new(30, 80, 900, 35), "Waiting for a modded host…", small);
        }

        private void Header(string label, Loadout state)
        {
            GUI.Label(new(60, 40, 1000, 50), label, title);
            GUI.Label(new(1030, 45, 350, 40), $"{state.Pesetas:N0} ptas", title);
            GUI.Label(new(60, 100, 1200, 35), "Co-op remains live while this menu is open.", small);
            if (GUI.Button(new(1200, 812, 180, 42), "Close", button)) Controller.Instance.SetMenu(false, false);
        }

        private void Case(Controller c)
        {
            // Cells are 60 px apart and start at (65, 185). Each cell is filled 58 px square,
            // which leaves a 2 px gap between cells.
            var state = c.State; Header("ATTACHÉ CASE", state);
            float x0 = 65, y0 = 185;
            for (int cy = 0; cy < state.CaseHeight; cy++)
                for (int x = 0; x < state.CaseWidth; x++)
                {
                    var r = new Rect(x0 + x * 60, y0 + cy * 60, 58, 58); Fill(r, new(.13f, .15f, .12f));
                    // A cell counts as occupied when it falls inside any item's footprint.
                    // Example: an item at X = 2 with width 2 covers columns 2 and 3.
                    bool occupied = state.Items.Any(i => x >= i.X && x < i.X + i.Size.Item1 && cy >= i.Y && cy < i.Y + i.Size.Item2);
                    // GUI.Button is evaluated last, so an invisible click target exists only on
                    // empty cells, and only while an item is selected.
                    if (!occupied && selected >= 0 && GUI.Button(r, "", GUIStyle.none)) Session.Request("move", selected, new(x, cy, 0));
                }
            for (int i = 0; i < state.Items.Count; i++)
            {
                // Example: an item at (2, 1) of size (2, 1) gets a rect at x = 65 + 120 + 3 = 188
                // and y = 185 + 60 + 3 = 248, with size 112×52.
                var item = state.Items[i]; var (w, h) = item.Size; var r = new Rect(x0 + item.X * 60 + 3, y0 + item.Y * 60 + 3, w * 60 - 8, h * 60 - 8);
                Fill(r, i == selected ? new(.45f, .39f, .23f) : item.Kind.Contains("herb") ? new(.19f, .29f, .2f) : new(.26f, .27f, .23f));
                if (GUI.Button(r, item.Kind + (item.Count > 1 ? $"\n×{item.Count}" : ""), button)) selected = i;
            }
            float rx = 1000, y = 185;
            // Falls back to the hint text when the selection is -1 or no longer a valid index.
            GUI.Label(new(rx, y, 380, 60), selected is >= 0 and var si && si < state.Items.Count ? state.Items[si].Kind : "Select an item to rearrange", body); y += 70;
            // GUI.Button runs first, so the button is drawn every frame. The request is sent only
            // when an item is selected, and it carries a default position with "rotate".
            if (GUI.Button(new(rx, y, 350, 48), "Rotate selected item", button) && selected >= 0) Session.Request("move", selected, default, "rotate"); y += 65;
            if (GUI.Button(new(rx, y, 350, 48), "Use healing herb [H]", button)) Session.Request("heal", 0); y += 65;
            if (GUI.Button(new(rx, y, 350, 48), "Combine green + red herbs", button)) Session.Request("mix", 0); y += 70;
            GUI.Label(new(rx, y, 350, 160), "Select an item, then click an empty cell to move it.\n\nGreen herb: +35 health\nMixed herbs: full heal\n\n1 handgun • 2 shotgun • 3 rifle • 4 TMP", small);
            GUI.Label(new(65, 610, 850, 90), "Loaded magazines are separate from reserve ammunition. Larger weapons and spare supplies occupy real case space.", body);
            GUI.Label(new(65, 740, 950, 55), c.Notice, small);
        }

        private void Merchant(Controller c)
        {
            var state = c.State; Header("WHAT ARE YA BUYIN’?", state);
            bool atShip = Controller.Player.isInHangarShipRoom;
            GUI.Label(new(60, 140, 1000, 40), atShip ? "Merchant available — aboard the ship" : "Return to the ship to trade. You can browse the stock here.", body);
            scroll = GUI.BeginScrollView(new(55, 195, 1330, 570), scroll, new(0, 0, 1280, 880));
            // While the player is not aboard the ship, every control up to the reset below is
            // disabled, so the buttons can never return true and no request is sent.
            GUI.enabled = atShip; int y = 0;
            for (int i = 0; i < 4; i++)
            {
                var w = WeaponSpec.All[i];
                GUI.Label(new(10, y, 340, 45), w.Name + "  /  " + (state.Owns(i) ? "OWNED" : w.Price.ToString("N0") + " ptas"), body);
                if (!state.Owns(i) && GUI.Button(new(360, y, 180, 40), "Buy weapon", button)) Session.Request("buy", i);
                if (state.Owns(i))
                {
                    // Costs use long arithmetic. At level 0 the label reads "Lv1  /  5,000"; at
                    // level 2 it reads "Lv3  /  15,000".
                    if (GUI.Button(new(360, y, 390, 40), $"Firepower Lv{state.PowerLevel[i] + 1}  /  {5000L * (state.PowerLevel[i] + 1):N0}", button)) Session.Request("power", i);
                    if (GUI.Button(new(770, y, 390, 40), $"Capacity Lv{state.CapacityLevel[i] + 1}  /  {3000L * (state.CapacityLevel[i] + 1):N0}", button)) Session.Request("capacity", i);
                }
                y += 70;
            }
            string[] items = ["Green herb  /  1,200", "Red herb  /  1,800", "Handgun ammo ×20  /  1,200", "Shotgun shells ×5  /  1,200", "Rifle ammo ×5  /  1,200", "TMP ammo ×50  /  1,200"];
            // Lays six buttons out in two columns. Example: i = 3 goes to x = 620 in row 1, and
            // its request index is 7, which follows the four weapon indices 0–3.
            for (int i = 0; i < items.Length; i++) if (GUI.Button(new(10 + i % 2 * 610, y + i / 2 * 65, 580, 48), items[i], button)) Session.Request("buy", i + 4);
            y += 220;
            // The label caps at 14 columns: width 12 shows 12 → 14, and width 13 shows 13 → 14.
            if (GUI.Button(new(10, y, 580, 48), $"Case upgrade ({state.CaseWidth} → {Mathf.Min(14, state.CaseWidth + 2)} columns) / 12,000", button)) Session.Request("case");
            if (GUI.Button(new(620, y, 580, 48), "Sell treasure / +2,500", button)) Session.Request("sell");
            // Enabled is restored before the scroll view closes, so the notice label below is not
            // greyed out.
            GUI.enabled = true; GUI.EndScrollView();
            GUI.Label(new(60, 780, 1100, 70), c.Notice, small);
        }
    }
}
