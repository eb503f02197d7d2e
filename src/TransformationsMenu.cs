/*
 * Adds a transformations page to the character-select screen's first tab. Update polls every half
 * second for the select controller. Refresh then runs once per frame: it reads the current
 * survivor and the open tab by reflection, and shows the page only while that survivor resolves to
 * a fighter and tab 0 is open. The page is built once per fighter and scale, and rebuilt when
 * either changes; layout and visibility are reapplied every frame. Row clicks call ShowForm, which
 * fills the details and marks the preview dirty; the next UpdatePreview dresses the display model.
 * Any exception during Refresh tears everything down and disables the component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalvoTix {

    // Replaces the selection screen's overview page with a transformations page
    // while a fighter is shown: the tab reads "Transformations", the page lists the
    // form lineup with each form's stats and ultimate, and the display model
    // previews the selected form. Everything is restored when a fighter isn't shown.
    public class TransformationsMenu : MonoBehaviour {
        /// <summary>
        /// Found by exact name under the select controller; the built boxes are parented here and
        /// sized from its rect.
        /// </summary>
        const string InfoPanelName = "SurvivorInfoPanel, Active (Layer: Secondary)";
        /// <summary>
        /// The first tab's button: its label gets the page title, and FitBelowTabs reads its bottom
        /// edge to decide where the page starts.
        /// </summary>
        const string OverviewButtonName = "GenericMenuButton (Overview)";
        /// <summary>
        /// SetTabTitle also compares against this to tell a retitled label from the original one,
        /// so the original is never recorded as this text.
        /// </summary>
        const string TabTitle = "Transformations";
        /// <summary>
        /// Both private and public instance members are accepted, so the reflected game members
        /// resolve whatever their access.
        /// </summary>
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // The page's design width, scaled to the panel width (the page scrolls
        // when it's taller than the panel).
        const float DesignWidth = 470f;
        /// <summary>
        /// Worked example: a panel 498 wide gives (498 - 28) / 470 = 1, and 1 × 0.8 makes one
        /// design unit 0.8 pixels.
        /// </summary>
        const float PageScale = 0.8f;   // overall page size on top of the width scaling
        /// <summary>
        /// Width of the details and extra-forms boxes in design units, before S() scales it.
        /// </summary>
        const float BoxWidth = 330f;

        static readonly Color Orange = MenuArt.Hex("#ff9a1f");
        static readonly Color Navy = new Color(0.039215688f, 0.07058824f, 0.15686275f, 0.94f);
        static readonly Color RowFill = MenuArt.Hex("#131d42");
        static readonly Color RowBorder = MenuArt.Hex("#34457a");
        static readonly Color RowSelectedBorder = MenuArt.Hex("#ffd08a");
        static readonly Color DarkBrown = MenuArt.Hex("#5a2400");
        static readonly Color OrangeText = MenuArt.Hex("#3a1000");
        static readonly Color ButtonBlue = MenuArt.Hex("#1a2550");
        static readonly Color PaleOrange = MenuArt.Hex("#ffd08a");
        static readonly Color LabelOrange = MenuArt.Hex("#ffb04a");
        static readonly Color OffWhite = MenuArt.Hex("#f2f0ea");

        /// <summary>
        /// Display order of the stat rows. A value delegate returning null drops that row from
        /// BuildStats. A {0} in label takes the fighter's energy name, word is the part of the
        /// label tinted wordHex, and capsule names both the icon sprite and the row object.
        /// </summary>
        static readonly Stat[] Stats = {
            new Stat { label = "Mastery Needed", word = "Mastery", capsule = "mastery", wordHex = "#ffa733",
                value = f => f.MasteryNeeded.ToString() },
            new Stat { label = "{0} Drain", word = "Drain", capsule = "kidrain", wordHex = "#4da3ff",
                value = f => string.Format("{0:0.0} per second", f.energyDrainPerSecond) },
            new Stat { label = "{0} Regen", word = "Regen", capsule = "kiregen", wordHex = "#3fe0d0",
                value = f => f.energyRegenBonus > 0.001f ? string.Format("+{0:0.0} per second", f.energyRegenBonus) : null },
            new Stat { label = "{0} Charge Speed", word = "Charge Speed", capsule = "charge", wordHex = "#ffd21f",
                value = f => Percent(f.chargeSpeedMult - 1f) },
            new Stat { label = "Bonus Damage", word = "Damage", capsule = "damage", wordHex = "#ff4a3d",
                value = f => Percent(f.damageBonus) },
            new Stat { label = "Bonus Armor", word = "Armor", capsule = "armor", wordHex = "#b088ff",
                value = f => f.armorBonus > 0f ? string.Format("+{0:0}", f.armorBonus) : null },
            new Stat { label = "Bonus Attack Speed", word = "Attack Speed", capsule = "attackspeed", wordHex = "#ff7ac8",
                value = f => Percent(f.attackSpeedBonus) },
            new Stat { label = "Health Regen", word = "Regen", capsule = "regen", wordHex = "#55e06a",
                value = f => Percent(f.regenBonus) },
        };

        /// <summary>
        /// Each handle is null if the member isn't found. A null survivor field yields no survivor
        /// and so no page; for the header index, GetHeaderIndex tries the property first, then the
        /// field.
        /// </summary>
        static readonly FieldInfo currentSurvivorField = typeof(RoR2.UI.CharacterSelectController)
            .GetField("currentSurvivorDef", AnyInstance);
        static readonly PropertyInfo headerIndexProperty = typeof(RoR2.UI.HGHeaderNavigationController)
            .GetProperty("currentHeaderIndex", AnyInstance);
        static readonly FieldInfo headerIndexField = typeof(RoR2.UI.HGHeaderNavigationController)
            .GetField("currentHeaderIndex", AnyInstance);
        /// <summary>
        /// Scratch buffer that GetWorldCorners fills in FitBelowTabs, so no array is allocated each
        /// frame; it is static and so shared by every instance.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// The label's "text" property, resolved at runtime because the label component itself is
        /// looked up by type name.
        /// </summary>
        PropertyInfo tabTextProperty;

        RoR2.UI.CharacterSelectController select;
        RoR2.UI.HGHeaderNavigationController header;
        /// <summary>
        /// A change in this reference is what resets the saved lineups and the preview state in
        /// Refresh.
        /// </summary>
        RoR2.SurvivorDef lastSelectedSurvivor;
        /// <summary>
        /// Counts down in unscaled time, so the controller search runs at most every 0.5 s even
        /// while the game is paused.
        /// </summary>
        float searchTimer;
        /// <summary>
        /// Starts at -1 so the first frame never counts as a return to tab 0; only a move from a
        /// later tab back to 0 turns on the form preview.
        /// </summary>
        int lastHeaderIndex = -1;

        FighterSurvivor shownFighter;
        int selectedForm = 1;          // form 0 is the base form itself: the lineup's first row
        float scale = 1f;              // fitted to the panel each time a fighter is shown
        /// <summary>
        /// Replaced in BuildMenu with the fighter's accent colour; used to tint the ultimate's cost
        /// text.
        /// </summary>
        string accentHex = "#4dff40";
        /// <summary>
        /// While false the model shows form 0. It turns true when the player clicks a row or
        /// returns to tab 0 from another tab, and false when the survivor changes.
        /// </summary>
        bool formPreviewActive;
        readonly List<FormRow> rows = new List<FormRow>();
        // the things built per fighter
        RectTransform infoPanel, overviewButton, listRoot, detailsRoot, lineupContent,
            extraRoot, extraContent, statsRoot;
        /// <summary>
        /// Held as a plain Component because its type is found by name; all reads and writes of its
        /// text go through tabTextProperty.
        /// </summary>
        Component overviewButtonText;
        /// <summary>
        /// Null until SetTabTitle first sees a label that doesn't already read TabTitle; Cleanup
        /// clears it so the next controller records its own.
        /// </summary>
        string originalTabTitle;
        // the lineup page's own pieces
        Text extraEmptyText, toggleExtraLabel;
        /// <summary>
        /// Refresh updates both buttons every frame, enabling them from FormLineup's current state.
        /// </summary>
        Button removeButton, toggleExtraButton;
        /// <summary>
        /// Chooses which box sits beside the list: false shows the form details, true the extra
        /// forms. Every rebuild sets it back to false.
        /// </summary>
        bool showingExtra;
        // the info page
        Text detailsFormName, detailsUltimateName, detailsUltimateCost;
        /// <summary>
        /// Kept so ShowForm can tint the name's outline to match each form.
        /// </summary>
        Outline8 detailsFormNameOutline;
        RectTransform ultimateTooltip;
        Text ultimateTooltipTitle, ultimateTooltipText;
        /// <summary>
        /// Non-null only while the vanilla overview is hidden; HideVanillaOverview clears it when
        /// showing again.
        /// </summary>
        CanvasGroup hiddenOverview;
        Image detailsUltimateIcon;
        GameObject previewAura, previewModel;
        /// <summary>
        /// Zero means there is no scale to restore; ResetPreview only writes it back when it is
        /// non-zero.
        /// </summary>
        Vector3 previewOriginalScale = Vector3.zero;
        /// <summary>
        /// Forces UpdatePreview to re-dress the model. It is set by ShowForm, by a survivor change,
        /// by a return to tab 0 and by finding a new model.
        /// </summary>
        bool previewDirty = true;
        /// <summary>
        /// Limits the search for the display model to every 0.25 s of unscaled time while no model
        /// is held.
        /// </summary>
        float modelSearchTimer;

        /// <summary>
        /// The custom format has a positive and a negative section and rounds to whole percent:
        /// 0.15 gives "+15%", -0.1 gives "-10%", and 0.0005 gives null, which hides the row.
        /// </summary>
        static string Percent(float value) =>
            Mathf.Abs(value) > 0.001f ? string.Format("{0:+0;-0}%", value * 100f) : null;

        /// <summary>
        /// With no controller, Cleanup runs every frame but returns at once when nothing is built.
        /// When a new controller is found, all saved lineups are reset and the remembered survivor
        /// is cleared, so the first Refresh treats the survivor as new.
        /// </summary>
        void Update() {
            if (!select) {
                Cleanup();
                searchTimer -= Time.unscaledDeltaTime;
                if (searchTimer > 0f) return;
                searchTimer = 0.5f;
                select = FindObjectOfType<RoR2.UI.CharacterSelectController>();
                if (!select) return;
                header = select.GetComponentInChildren<RoR2.UI.HGHeaderNavigationController>(true);
                FormLineup.ResetAll();
                lastSelectedSurvivor = null;
            }

            // After a failure the component disables itself, so Update stops running and nothing
            // is retried.
            try { Refresh(); }
            catch (Exception e) {
                Log.Error("Transformations page failed and was turned off: " + e);
                Cleanup();
                enabled = false;
            }
        }

        /// <summary>
        /// Runs once per frame while a controller exists. It resolves the survivor and tab, then
        /// either hides the page or builds it if needed, then reapplies layout and the preview.
        /// </summary>
        void Refresh() {
            // A missing field gives a null survivor. A null fighter keeps the tab's own title and
            // hides the page.
            var survivor = currentSurvivorField != null
                ? currentSurvivorField.GetValue(select) as RoR2.SurvivorDef : null;
            var fighter = FighterSurvivor.FindBySurvivorDef(survivor);

            // the lineup is this survivor's choice alone; it never carries across
            if (survivor != lastSelectedSurvivor) {
                // Lineups reset only when moving away from a real survivor, not when the first
                // survivor arrives after Update has already reset them.
                if (lastSelectedSurvivor) FormLineup.ResetAll();
                lastSelectedSurvivor = survivor;
                formPreviewActive = false;
                previewDirty = true;
                // The same fighter object serving a new survivor would otherwise keep its old
                // page. ClearMenu nulls shownFighter, so the rebuild branch below runs.
                if (fighter != null && ReferenceEquals(fighter, shownFighter)) ClearMenu();
            }

            // The panel lookup is retried each frame until it succeeds; nothing is shown while it
            // is missing.
            if (!infoPanel) FindVanillaPieces();
            if (!infoPanel) return;

            int headerIndex = GetHeaderIndex();
            bool onOverview = headerIndex == 0;
            // Example: the header goes 2 then 0, so lastHeaderIndex is 2 and the index is now 0;
            // the preview turns on and is redrawn.
            if (onOverview && lastHeaderIndex > 0) { formPreviewActive = true; previewDirty = true; }
            lastHeaderIndex = headerIndex;

            // The title is set before the tab check, so the first tab reads Transformations even
            // while another tab is open.
            SetTabTitle(fighter != null ? TabTitle : null);
            if (fighter == null || !onOverview) { HideMenu(); return; }

            // Fit the width; the page scrolls if it's taller than the panel.
            float fitted = Mathf.Max(0.3f, (infoPanel.rect.width - 28f) / DesignWidth) * PageScale;
            // Example: a panel 400 wide gives (372 / 470) × 0.8 ≈ 0.633. Sizes are baked in
            // through S() at build time, so a change of more than 0.01 tears the page down and the
            // branch below rebuilds it at the new scale.
            if (listRoot && Mathf.Abs(fitted - scale) > 0.01f) ClearMenu();

            // This rebuilds on a new fighter or after any ClearMenu. The lineup's first entry is
            // selected; an empty lineup selects 0, which ShowForm ignores, leaving the details
            // blank.
            if (!ReferenceEquals(fighter, shownFighter) || !listRoot) {
                ClearMenu();
                scale = fitted;
                shownFighter = fighter;
                showingExtra = false;
                var lineup = FormLineup.Get(fighter);           // the saved order: the first form leads
                selectedForm = lineup.Count > 0 ? lineup[0] : 0;
                BuildMenu(fighter);
                RefreshLineupRows();
                ShowForm(selectedForm);
            }

            // Visibility and layout are reapplied every frame, so a return from another tab or a
            // panel resize needs no extra handling.
            listRoot.gameObject.SetActive(true);
            HideVanillaOverview(true);
            detailsRoot.gameObject.SetActive(!showingExtra);
            extraRoot.gameObject.SetActive(showingExtra);
            removeButton.interactable = FormLineup.CanRemove(fighter);
            // The toggle stays clickable while the extra box is open, so it can be closed even
            // with no leftovers.
            toggleExtraButton.interactable = showingExtra || FormLineup.GetLeftovers(fighter).Count > 0;
            toggleExtraLabel.text = showingExtra ? "FORM INFO" : "EXTRA FORMS";
            // Moving to last sibling each frame keeps the page drawn over anything added to the
            // panel later.
            listRoot.SetAsLastSibling();                        // over the portraits and the top panel
            FitBelowTabs();
            UpdatePreview();
        }

        /// <summary>
        /// Looks up the label's component by type name, trying HGTextMeshProUGUI before
        /// TextMeshProUGUI, and caches its text property for SetTabTitle.
        /// </summary>
        void FindVanillaPieces() {
            infoPanel = FighterUtil.FindDeep(select.transform, InfoPanelName) as RectTransform;
            overviewButton = FighterUtil.FindDeep(select.transform, OverviewButtonName) as RectTransform;
            if (overviewButton) {
                var label = FighterUtil.FindDeep(overviewButton, "ButtonText");
                if (label) {
                    overviewButtonText = label.GetComponent("HGTextMeshProUGUI") ?? label.GetComponent("TextMeshProUGUI");
                    tabTextProperty = overviewButtonText ? overviewButtonText.GetType().GetProperty("text") : null;
                }
            }
            if (!infoPanel) Log.Warning("Transformations page: couldn't find the survivor info panel.");
        }

        /// <summary>
        /// A missing header or member counts as tab 0, so the page can still show.
        /// </summary>
        int GetHeaderIndex() {
            if (!header) return 0;
            if (headerIndexProperty != null) return (int)headerIndexProperty.GetValue(header);
            return headerIndexField != null ? (int)headerIndexField.GetValue(header) : 0;
        }

        // Remember the tab's original title while it's plain, then write either it
        // or the transformations title back.
        void SetTabTitle(string title) {
            // A null title writes back the original. The text is only written when it differs, so
            // the per-frame calls don't rewrite an unchanged label. If the label already read
            // TabTitle when first seen, the original stays unknown and restoring writes nothing.
            if (!overviewButtonText || tabTextProperty == null) return;
            var current = tabTextProperty.GetValue(overviewButtonText) as string;
            if (originalTabTitle == null && current != TabTitle) originalTabTitle = current;
            string desired = title ?? originalTabTitle;
            if (desired != null && current != desired) tabTextProperty.SetValue(overviewButtonText, desired);
        }

        // Lay the panel out from the top: below the vanilla tabs, natural height, then
        // the page scrolls if it's longer than the panel below the tabs.
        void FitBelowTabs() {
            // Without the button the page starts 110 below the panel top. Otherwise the button's
            // bottom-left corner is taken into panel space; with it at y = 200 and the panel top
            // at 300, the offset is 200 - 300 - 10 = -110.
            float topOffset = -110f;
            if (overviewButton) {
                overviewButton.GetWorldCorners(corners);
                Vector3 panelSpace = infoPanel.InverseTransformPoint(corners[0]);
                topOffset = panelSpace.y - infoPanel.rect.yMax - 10f;
            }
            // The list fills the panel with 14 units of inset on the sides and bottom; its top
            // edge is topOffset below the panel top.
            listRoot.offsetMin = new Vector2(14f, 14f);
            listRoot.offsetMax = new Vector2(-14f, topOffset);
            // NewBox anchors the boxes at the panel's top-right corner with a top-left pivot. At
            // scale 0.8, x = -14 + 16 = 2, so they start 2 units past the panel's right edge.
            detailsRoot.anchoredPosition = new Vector2(-14f + S(20f), topOffset + S(24f));
            extraRoot.anchoredPosition = new Vector2(-14f + S(20f), topOffset + S(24f));
            // The extra box's height runs down to 14 above the panel bottom, with a floor of
            // S(200). Example: height 600, topOffset -110, scale 0.8 gives 600 - 110 - 14 + 19.2 =
            // 495.2. The details box instead takes its height from its ContentSizeFitter.
            extraRoot.sizeDelta = new Vector2(S(BoxWidth),
                Mathf.Max(S(200f), infoPanel.rect.height + topOffset - 14f + S(24f)));
        }

        // ----------------------------------------------------------------------
        // building

        void BuildMenu(FighterSurvivor fighter) {
            // Only RGB goes into the hex, so the accent's alpha is dropped from the rich-text
            // colour.
            accentHex = "#" + ColorUtility.ToHtmlStringRGB(fighter.MenuAccentColor);

            // Anchored to fill the panel; its actual edges come from the offsets FitBelowTabs sets
            // every frame.
            listRoot = NewRect("FaintTransformationsList", infoPanel);
            listRoot.anchorMin = Vector2.zero; listRoot.anchorMax = Vector2.one; listRoot.pivot = new Vector2(0.5f, 0.5f);
            listRoot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;   // painted over the portraits

            var box = listRoot.gameObject.AddComponent<Image>();
            MenuArt.SetRounded(box, MenuArt.RoundedBox(Navy, Orange, 0.15f, false), S(20f));

            // the drawn title, orange with a brown outline, drop-shadowed
            var title = NewText("Title", listRoot, MenuArt.DisplayFont, 40f, MenuArt.Hex("#ffb21f"), TextAnchor.MiddleCenter);
            // The title is 40 high and sits 17 from the top; FitText below lets it shrink to 20
            // for narrow panels.
            Place((RectTransform)title.transform, S(40f), S(21f), S(21f), top: S(17f));
            title.text = "TRANSFORMATIONS";
            FitText(title, 20f, 40f);
            AddOutline(title, MenuArt.Hex("#7a1200"), 3f);
            AddShadow(title, Color.black, 5f, 6f);

            // the lineup, scrollable, in a card each
            var list = NewRect("ListArea", listRoot);
            // Bottom inset 81 clears the buttons (19 + 50) and top inset 69 clears the title (17 +
            // 40), leaving 12 units of margin on each side.
            Stretch(list, new Vector2(S(21f), S(81f)), new Vector2(-S(21f), -S(69f)));
            lineupContent = BuildScrollList(list);

            var buttons = NewRect("Buttons", listRoot);
            Place(buttons, S(50f), S(21f), S(21f), bottom: S(19f));
            // The strip splits at 0.5. Remove's nudge of -5 pulls its right edge in and the
            // toggle's +5 pushes its left edge out, leaving a 10-unit gap. Remove's label is
            // discarded because it never changes.
            removeButton = BuildButton(buttons, "Remove", "REMOVE", Orange, DarkBrown, OrangeText,
                0f, 0.5f, -S(5f), OnRemoveClicked, out _);
            toggleExtraButton = BuildButton(buttons, "ToggleExtra", "EXTRA FORMS", ButtonBlue, Orange, PaleOrange,
                0.5f, 1f, S(5f), OnToggleExtraClicked, out toggleExtraLabel);

            BuildDetails();
            BuildExtraList();
        }

        /// <summary>
        /// The box's height follows its content: the fitter on the root sizes it to the outer
        /// column, which holds the padded body column.
        /// </summary>
        void BuildDetails() {
            detailsRoot = NewBox("FaintTransformationDetails", "FORM INFO");
            var fit = detailsRoot.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;          // page scrolls if too long
            // The band ignores layout, so this top padding of 43, equal to the band height, is
            // what starts the body below it.
            var outer = AddColumn(detailsRoot, 0f, 0, 0, 0, 0);

            var body = NewRect("Body", detailsRoot);
            var bodyGroup = AddColumn(body, S(10f), Mathf.RoundToInt(S(21f)), Mathf.RoundToInt(S(21f)),
                Mathf.RoundToInt(S(12f)), Mathf.RoundToInt(S(21f)));
            outer.padding.top = Mathf.RoundToInt(S(43f));                       // clear the band

            detailsFormName = NewText("FormName", body, MenuArt.DisplayFont, 32f, Color.white, TextAnchor.UpperCenter);
            detailsFormName.lineSpacing = 1.08f;        // long names wrap onto two centered lines
            // The outline is returned and kept so ShowForm can recolour it for each form.
            detailsFormNameOutline = AddOutline(detailsFormName, Color.black, 2f);
            AddShadow(detailsFormName, Color.black, 3f, 4f);

            statsRoot = NewRect("Stats", body);
            AddColumn(statsRoot, S(6f), 0, 0, 0, 0);

            var line = NewRect("Line", body);
            // A divider: a 6-high layout slot holding a 2-high tinted bar placed 2 below its top.
            Fixed(line, S(6f));
            var bar = NewRect("Bar", line);
            Place(bar, S(2f), 0f, 0f, top: S(2f));
            var barImage = bar.gameObject.AddComponent<Image>();
            barImage.color = new Color(1f, 0.6f, 0.12f, 0.45f);

            // the ultimate: round icon, labels beside it
            var ultimate = NewRect("Ultimate", body);
            // The row height equals the icon size, so the round icon fills it vertically.
            Fixed(ultimate, S(82f));
            const float iconSize = 82f;
            var frame = NewRect("IconFrame", ultimate);
            frame.anchorMin = frame.anchorMax = new Vector2(0f, 0.5f);
            frame.pivot = new Vector2(0f, 0.5f);
            frame.sizeDelta = new Vector2(S(iconSize), S(iconSize));
            // A corner radius of half the 82-unit size makes the frame a circle.
            MenuArt.SetRounded(frame.gameObject.AddComponent<Image>(),
                MenuArt.RoundedBox(ButtonBlue, Orange, 0.07317073f, false), S(iconSize / 2f));
            var mask = NewRect("Mask", frame);
            // The mask is inset by 3, so the frame's border shows as a ring. With showMaskGraphic
            // off, only the icon is drawn through the mask's circle.
            Stretch(mask, new Vector2(S(3f), S(3f)), new Vector2(-S(3f), -S(3f)));
            MenuArt.SetRounded(mask.gameObject.AddComponent<Image>(),
                MenuArt.RoundedBox(Color.white, Color.white, 0f, false), S(iconSize / 2f - 3f));
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var icon = NewRect("Icon", mask);
            Stretch(icon, Vector2.zero, Vector2.zero);
            detailsUltimateIcon = icon.gameObject.AddComponent<Image>();
            detailsUltimateIcon.preserveAspect = true;
            detailsUltimateIcon.raycastTarget = false;          // the frame underneath catches the hover

            // Labels start at 96, which is the 82-unit icon plus 14 of gap.
            float textLeft = S(96f);
            var heading = NewText("UltimateHeader", ultimate, MenuArt.BodyFont, 14f, LabelOrange, TextAnchor.UpperLeft);
            Place((RectTransform)heading.transform, S(16f), textLeft, 0f, top: S(5f));
            heading.text = "ULTIMATE";
            detailsUltimateName = NewText("UltimateName", ultimate, MenuArt.DisplayFont, 25f, OffWhite, TextAnchor.MiddleLeft);
            Place((RectTransform)detailsUltimateName.transform, S(27f), textLeft - S(3f), 0f, top: S(27f));
            FitText(detailsUltimateName, 14f, 25f);
            AddShadow(detailsUltimateName, Color.black, 2f, 2f);
            detailsUltimateCost = NewText("UltimateCost", ultimate, MenuArt.BodyFont, 17f, MenuArt.Hex("#c9cbd6"), TextAnchor.UpperLeft);
            Place((RectTransform)detailsUltimateCost.transform, S(20f), textLeft, 0f, top: S(60f));

            // The hover text sits to the icon's right, in its own box
            ultimateTooltip = NewRect("UltimateTooltip", frame);
            // Anchored to the frame's right-middle point with a left pivot, then moved 241 further
            // right, so the box opens beside the details panel.
            ultimateTooltip.anchorMin = ultimateTooltip.anchorMax = new Vector2(1f, 0.5f);
            ultimateTooltip.pivot = new Vector2(0f, 0.5f);
            ultimateTooltip.anchoredPosition = new Vector2(S(241f), 0f);
            ultimateTooltip.sizeDelta = new Vector2(S(320f), S(170f));
            var tipBox = ultimateTooltip.gameObject.AddComponent<Image>();
            MenuArt.SetRounded(tipBox, MenuArt.RoundedBox(Navy, Orange, 0.1875f, false), S(16f));
            tipBox.raycastTarget = false;
            ultimateTooltipTitle = NewText("Title", ultimateTooltip, MenuArt.DisplayFont, 22f, OffWhite, TextAnchor.UpperCenter);
            Place((RectTransform)ultimateTooltipTitle.transform, S(28f), S(14f), S(14f), top: S(12f));
            FitText(ultimateTooltipTitle, 12f, 22f);
            AddShadow(ultimateTooltipTitle, Color.black, 2f, 2f);
            ultimateTooltipText = NewText("Text", ultimateTooltip, MenuArt.BodyFont, 17f, MenuArt.Hex("#e4e2dc"), TextAnchor.MiddleCenter);
            Stretch((RectTransform)ultimateTooltipText.transform, new Vector2(S(14f), S(12f)), new Vector2(-S(14f), -S(44f)));
            FitText(ultimateTooltipText, 10f, 17f);
            // Hidden until the icon frame is hovered; hidden again on exit or when
            // the frame is disabled.
            ultimateTooltip.gameObject.SetActive(false);
            // Enter shows the tooltip only when there is description text, so forms with no
            // ultimate show no box. Exit checks the reference because the relay's OnDisable also
            // fires after ClearMenu has nulled it during destruction.
            var relay = frame.gameObject.AddComponent<HoverRelay>();
            relay.onEnter = () => ultimateTooltip.gameObject.SetActive(
                !string.IsNullOrEmpty(ultimateTooltipText.text));
            relay.onExit = () => {
                if (ultimateTooltip) ultimateTooltip.gameObject.SetActive(false);
            };
        }

        /// <summary>
        /// The empty-message text shares the list's area; RefreshExtraRows shows it exactly when
        /// there are no leftover forms. The box starts hidden.
        /// </summary>
        void BuildExtraList() {
            extraRoot = NewBox("FaintExtraTransformations", "EXTRA FORMS");
            var area = NewRect("ListArea", extraRoot);
            // The top inset of 55 clears the 43-unit band with 12 of margin.
            Stretch(area, new Vector2(S(21f), S(21f)), new Vector2(-S(21f), -S(55f)));
            extraContent = BuildScrollList(area);
            extraEmptyText = NewText("Empty", area, MenuArt.BodyFont, 17f, MenuArt.Hex("#c9cbd6"), TextAnchor.UpperCenter);
            Stretch((RectTransform)extraEmptyText.transform, new Vector2(S(10f), 0f), new Vector2(-S(10f), -S(10f)));
            extraEmptyText.text = "Every form is already in the lineup.";
            extraRoot.gameObject.SetActive(false);
        }

        // The navy rounded panel with its orange band strip, shared by the main
        // panel and the extra-forms one.
        RectTransform NewBox(string name, string bandTitle) {
            // The box hangs from the panel's top-right corner toward the right. The height of 400
            // is only a start: the fitter replaces it for the details box and FitBelowTabs for the
            // extra box.
            var root = NewRect(name, infoPanel);
            root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(S(BoxWidth), S(400f));
            root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;      // its own place, not the portrait grid's
            var box = root.gameObject.AddComponent<Image>();
            MenuArt.SetRounded(box, MenuArt.RoundedBox(Navy, Orange, 0.15f, false), S(20f));

            // orange band strip with the title and logo
            var band = NewRect("Band", root);
            // The band ignores layout, so the details column doesn't stack it as its first row.
            Place(band, S(43f), 0f, 0f, top: 0f);
            band.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var bandImage = band.gameObject.AddComponent<Image>();
            MenuArt.SetRounded(bandImage, MenuArt.RoundedBox(Orange, Orange, 0f, true), S(20f));

            var logoSprite = MenuArt.CapsuleCorpLogo;
            // The logo is only drawn when MenuArt provides a sprite.
            if (logoSprite) {
                var logo = NewRect("Logo", band);
                logo.anchorMin = logo.anchorMax = new Vector2(0f, 1f);
                logo.pivot = new Vector2(0f, 1f);
                logo.anchoredPosition = new Vector2(S(16f), -S(7f));
                // Width follows the sprite's aspect: a sprite twice as wide as tall gets 64 design
                // units at height 32.
                logo.sizeDelta = new Vector2(S(32f) * logoSprite.rect.width / logoSprite.rect.height, S(32f));
                var logoImage = logo.gameObject.AddComponent<Image>();
                logoImage.sprite = logoSprite;
                logoImage.raycastTarget = false;
            }

            var bandText = NewText("Title", band, MenuArt.BodyFont, 17f, OrangeText, TextAnchor.MiddleCenter);
            // Inset 56 on both sides keeps the centred title clear of the logo on the left.
            Place((RectTransform)bandText.transform, S(40f), S(56f), S(56f), top: S(3f));
            bandText.text = bandTitle;
            return root;
        }

        // A masked viewport with one column inside it, given a vertical scrollbar
        // when the content is taller than it; returns the column for rows to go in.
        RectTransform BuildScrollList(RectTransform area) {
            // The viewport clips rows with a RectMask2D. The clear Image gives the ScrollRect a
            // raycast target over gaps between rows, so wheel and drag still reach it there.
            var viewport = NewRect("Viewport", area);
            Stretch(viewport, Vector2.zero, Vector2.zero);
            viewport.gameObject.AddComponent<RectMask2D>();
            var clear = viewport.gameObject.AddComponent<Image>();
            clear.color = Color.clear;
            var content = NewRect("Content", viewport);
            // Content is stretched to the viewport's width and pinned to its top; only its height
            // grows, through the fitter.
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var column = AddColumn(content, S(8f), 0, 0, 0, 0);
            var fit = content.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;          // it grows as rows are added

            var rect = area.gameObject.AddComponent<ScrollRect>();
            rect.viewport = viewport;
            rect.content = content;
            rect.horizontal = false;
            rect.movementType = ScrollRect.MovementType.Clamped;
            rect.scrollSensitivity = 30f;
            rect.verticalScrollbar = BuildScrollbar(area);                      // appears only when the lineup overflows
            // While the scrollbar is hidden the viewport widens into its space.
            rect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            rect.verticalScrollbarSpacing = S(6f);
            return content;
        }

        // The themed scrollbar, the orange thumb on a dark track; its visibility is
        // automatic on the ScrollRect.
        Scrollbar BuildScrollbar(RectTransform parent) {
            // A 6-wide strip on the area's right edge, full height; the handle's size and position
            // are driven by the Scrollbar.
            var bar = NewRect("Scrollbar", parent);
            bar.anchorMin = new Vector2(1f, 0f); bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(S(6f), 0f);
            var track = bar.gameObject.AddComponent<Image>();
            MenuArt.SetRounded(track, MenuArt.RoundedBox(RowFill, RowFill, 0f, false), S(3f));

            var sliding = NewRect("SlidingArea", bar);
            Stretch(sliding, Vector2.zero, Vector2.zero);
            var handle = NewRect("Handle", sliding);
            Stretch(handle, Vector2.zero, Vector2.zero);
            var grip = MenuArt.SetRounded(handle.gameObject.AddComponent<Image>(),
                MenuArt.RoundedBox(Orange, Orange, 0f, false), S(3f));
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = grip;
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            return scrollbar;
        }

        /// <summary>
        /// from and to are horizontal anchor fractions of the parent. nudge insets only the side
        /// its sign picks: negative moves the right edge, positive the left.
        /// </summary>
        Button BuildButton(RectTransform parent, string name, string label,
            Color fill, Color border, Color textColor, float from, float to, float nudge,
            UnityEngine.Events.UnityAction onClick, out Text labelText) {
            var rect = NewRect(name, parent);
            rect.anchorMin = new Vector2(from, 0f); rect.anchorMax = new Vector2(to, 1f);
            rect.offsetMin = new Vector2(nudge > 0f ? nudge : 0f, 0f);
            rect.offsetMax = new Vector2(nudge < 0f ? nudge : 0f, 0f);

            var background = rect.gameObject.AddComponent<Image>();
            MenuArt.SetRounded(background, MenuArt.RoundedBox(fill, border, 0.08f, false), S(25f));
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            var colors = button.colors;
            colors.normalColor = new Color(0.9f, 0.9f, 0.9f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f);
            // Matching normal keeps a clicked button from staying highlighted. disabledColor greys
            // buttons that Refresh marks non-interactable.
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.7f);
            button.colors = colors;
            button.onClick.AddListener(onClick);

            labelText = NewText("Label", rect, MenuArt.BodyFont, 21f, textColor, TextAnchor.MiddleCenter);
            Stretch((RectTransform)labelText.transform, new Vector2(S(6f), 0f), new Vector2(-S(6f), 0f));
            labelText.text = label;
            FitText(labelText, 10f, 21f);
            return button;
        }

        // ----------------------------------------------------------------------
        // rows and pages

        // Rebuilds the lineup card column from the saved order.
        void RefreshLineupRows() {
            // Rows are rebuilt from the saved order on every change. Only these rows enter `rows`,
            // so HighlightSelected never touches the extra list. Each index must be valid in
            // Forms.
            ClearChildren(lineupContent);
            rows.Clear();
            foreach (int index in FormLineup.Get(shownFighter)) {
                int formIndex = index;
                rows.Add(BuildRow(lineupContent, shownFighter.Forms[index],
                    () => ShowForm(formIndex, byPlayer: true)));
            }
            HighlightSelected();
        }

        void RefreshExtraRows() {
            // Extra rows are not added to `rows`, so they never show the selected style. Each
            // click moves its form into the lineup.
            ClearChildren(extraContent);
            var leftovers = FormLineup.GetLeftovers(shownFighter);
            foreach (int index in leftovers) {
                int formIndex = index;
                BuildRow(extraContent, shownFighter.Forms[index],
                    () => OnExtraFormClicked(formIndex));
            }
            extraEmptyText.gameObject.SetActive(leftovers.Count == 0);
        }

        // Takes the shown form out of the lineup wherever it is, then falls back to
        // the form before it on the card.
        void OnRemoveClicked() {
            // Picks the last position holding the selected form, or 0 if it isn't there. Example:
            // lineup [1,3,5] with 5 selected is at 2; after removal [1,3] selects position 1,
            // which is form 3. Removing position 0 selects the new first entry. Reading the lineup
            // needs at least one entry left after removal.
            if (shownFighter == null || !FormLineup.CanRemove(shownFighter)) return;
            var lineup = FormLineup.Get(shownFighter);
            int removedPosition = 0;
            for (int i = 0; i < lineup.Count; i++) if (lineup[i] == selectedForm) removedPosition = i;
            FormLineup.Remove(shownFighter, selectedForm);
            lineup = FormLineup.Get(shownFighter);
            selectedForm = lineup[Mathf.Clamp(removedPosition - 1, 0, lineup.Count - 1)];
            RefreshLineupRows();
            ShowForm(selectedForm, byPlayer: true);
            // The removed form is now a leftover, so an open extra list is rebuilt to include it.
            if (showingExtra) RefreshExtraRows();
        }

        void OnToggleExtraClicked() {
            // Opening rebuilds the extra rows so they reflect the current lineup. Refresh swaps
            // which box is active on the next frame.
            showingExtra = !showingExtra;
            if (showingExtra) RefreshExtraRows();
        }

        // Clicking one of these puts the form itself onto the lineup card and shows it.
        void OnExtraFormClicked(int formIndex) {
            // Lineup rows are rebuilt before ShowForm so the new row exists to be highlighted. The
            // box closes back to form info once nothing is left to add.
            FormLineup.Add(shownFighter, formIndex);
            RefreshLineupRows();
            RefreshExtraRows();
            ShowForm(formIndex, byPlayer: true);
            if (FormLineup.GetLeftovers(shownFighter).Count == 0) showingExtra = false;
        }

        /// <summary>
        /// Destroy only takes effect at the end of the frame. Deactivating first makes layout
        /// groups and fitters ignore the old children this frame, and fires any HoverRelay's
        /// OnDisable.
        /// </summary>
        static void ClearChildren(Transform parent) {
            for (int i = parent.childCount - 1; i >= 0; i--) {
                var child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
        }

        /// <summary>
        /// Plain data for one entry of the Stats table; BuildStats reads every field.
        /// </summary>
        class Stat {
            public string label;
            public string word;
            public string capsule;
            public string wordHex;
            public Func<FormDef, string> value;
        }

        /// <summary>
        /// The pieces of one lineup card that HighlightSelected restyles; formIndex is compared
        /// with selectedForm.
        /// </summary>
        class FormRow {
            public int formIndex;
            public Image background;
            public Text name;
            public Outline8 nameOutline;
        }

        // Relays pointer enter/exit to callbacks; leaving counts as disabling too.
        class HoverRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            /// <summary>
            /// Either callback may be left null; each one is invoked only if set.
            /// </summary>
            public Action onEnter;
            public Action onExit;

            public void OnPointerEnter(PointerEventData eventData) {
                onEnter?.Invoke();
            }

            public void OnPointerExit(PointerEventData eventData) {
                onExit?.Invoke();
            }

            /// <summary>
            /// Hiding or destroying the frame while the pointer is over it gives no exit event;
            /// this call closes the tooltip in that case.
            /// </summary>
            void OnDisable() {
                onExit?.Invoke();
            }
        }

        /// <summary>
        /// The card is a fixed 52 high. The name's right inset of 57 clears the 44-wide ball at 5
        /// from the edge, plus 8 of gap. The name's outline starts disabled and only the selected
        /// row enables it.
        /// </summary>
        FormRow BuildRow(RectTransform parent, FormDef form, UnityEngine.Events.UnityAction onClick) {
            var row = new FormRow { formIndex = form.index };

            var card = NewRect("Form_" + form.abbreviation, parent);
            Fixed(card, S(52f));
            row.background = card.gameObject.AddComponent<Image>();
            MenuArt.SetRounded(row.background, MenuArt.RoundedBox(RowFill, RowBorder, 0.07692308f, false), S(26f));
            var button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = row.background;
            var colors = button.colors;
            colors.normalColor = new Color(0.92f, 0.92f, 0.92f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f);
            colors.selectedColor = colors.normalColor;
            button.colors = colors;
            button.onClick.AddListener(onClick);

            row.name = NewText("Name", card, MenuArt.DisplayFont, 21f, OffWhite, TextAnchor.MiddleLeft);
            Stretch((RectTransform)row.name.transform, new Vector2(S(20f), S(4f)), new Vector2(-S(57f), -S(4f)));
            row.name.text = DisplayName(form);
            FitText(row.name, 11f, 21f);
            row.nameOutline = AddOutline(row.name, DarkBrown, 1.5f);
            row.nameOutline.enabled = false;

            // the dragon-ball chip with the level, at the right edge
            var ball = NewRect("Ball", card);
            // The ball is anchored to the card's right-middle point and shows the form's mastery
            // requirement. Its Image ignores raycasts so clicks reach the card's button.
            ball.anchorMin = ball.anchorMax = new Vector2(1f, 0.5f);
            ball.pivot = new Vector2(1f, 0.5f);
            ball.anchoredPosition = new Vector2(-S(5f), 0f);
            ball.sizeDelta = new Vector2(S(44f), S(44f));
            var ballImage = ball.gameObject.AddComponent<Image>();
            ballImage.sprite = MenuArt.DragonBall();
            ballImage.raycastTarget = false;
            var level = NewText("Level", ball, MenuArt.BodyFont, 20f, Color.white, TextAnchor.MiddleCenter);
            Stretch((RectTransform)level.transform, Vector2.zero, Vector2.zero);
            level.horizontalOverflow = HorizontalWrapMode.Overflow;     // single digit vs three
            level.text = form.MasteryNeeded.ToString();
            AddOutline(level, Color.black, 1f);

            return row;
        }

        static string DisplayName(FormDef form) {
            string name = (form.displayName ?? "").ToUpperInvariant();
            // keep parenthetical specifics (SSJ (LVL THREE)) on one line by using
            // non-breaking spaces, so they never wrap onto a bare "(THREE)" line
            int paren = name.IndexOf('(');
            // Only spaces from the first '(' onward are replaced, so "SUPER FORM (LVL TWO)" can
            // still break after SUPER but keeps "(LVL TWO)" together. A null name becomes empty.
            return paren < 0 ? name : name.Substring(0, paren) + name.Substring(paren).Replace(' ', '\u00A0');
        }

        /// <summary>
        /// Index 0 and out-of-range indexes return before any change, so the details only ever show
        /// a non-base form.
        /// </summary>
        void ShowForm(int formIndex, bool byPlayer = false) {
            if (shownFighter == null || formIndex < 1 || formIndex >= shownFighter.Forms.Count) return;
            selectedForm = formIndex;
            if (byPlayer) formPreviewActive = true;
            var form = shownFighter.Forms[formIndex];
            string energy = shownFighter.EnergyName;
            HighlightSelected();

            detailsFormName.text = DisplayName(form);
            detailsFormName.color = form.color;
            // The outline is the form colour at 20% brightness, fully opaque: (1, 0.8, 0.2) gives
            // (0.2, 0.16, 0.04).
            detailsFormNameOutline.color = new Color(form.color.r * 0.2f, form.color.g * 0.2f, form.color.b * 0.2f, 1f);
            BuildStats(form, energy);

            string ultimateName = string.IsNullOrEmpty(form.ultimateName) ? "Ultimate" : form.ultimateName;
            // A form counts as having an ultimate when it has an ultimate state; with no icon
            // sprite, the circle is filled with the form colour instead.
            if (form.ultimateState != null) {
                detailsUltimateName.text = ultimateName.ToUpperInvariant();
                detailsUltimateIcon.sprite = form.ultimateIcon;
                detailsUltimateIcon.color = form.ultimateIcon ? Color.white : form.color;
                detailsUltimateCost.text = "Costs " + FighterUtil.ColorText(
                    $"{form.ultimateEnergyCost:0} {energy}", accentHex);
                ultimateTooltipTitle.text = ultimateName.ToUpperInvariant();
                ultimateTooltipText.text = form.ultimateDescription ?? "";
            } else {
                detailsUltimateName.text = "NONE";
                detailsUltimateIcon.sprite = null;
                detailsUltimateIcon.color = ButtonBlue;
                detailsUltimateCost.text = "This form has no ultimate.";
                // The tooltip title is left as it was, but empty text keeps the hover box from
                // opening.
                ultimateTooltipText.text = "";
            }

            // The model is re-dressed on the next Refresh through UpdatePreview, not here.
            previewDirty = true;
        }

        // Stats for the selected form, each with its own round icon: mastery, the
        // energy drain and every boost the form grants.
        void BuildStats(FormDef form, string energy) {
            // Rows are rebuilt on every ShowForm; a stat whose value is null gets no row at all.
            ClearChildren(statsRoot);
            foreach (var stat in Stats) {
                string value = stat.value(form);
                if (value == null) continue;
                var row = NewRect("Stat_" + stat.capsule, statsRoot);
                Fixed(row, S(30f));
                var icon = MenuArt.Capsule(stat.capsule);
                if (icon) {
                    var iconRect = NewRect("Capsule", row);
                    iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
                    iconRect.pivot = new Vector2(0f, 0.5f);
                    iconRect.anchoredPosition = new Vector2(S(2f), 0f);
                    iconRect.sizeDelta = new Vector2(S(20f), S(20f));
                    var image = iconRect.gameObject.AddComponent<Image>();
                    image.sprite = icon;
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                }
                // Example: with energy name "Ki", "{0} Drain" becomes "Ki Drain", then every
                // "Drain" in it is wrapped in a colour tag. The value is always shown white after
                // the colon.
                string label = string.Format(stat.label, energy);
                label = label.Replace(stat.word, FighterUtil.ColorText(stat.word, stat.wordHex));
                var text = NewText("Text", row, MenuArt.BodyFont, 18f, MenuArt.Hex("#e4e2dc"), TextAnchor.MiddleLeft);
                // Without an icon the text starts flush left instead of 32 units in.
                Stretch((RectTransform)text.transform, new Vector2(icon ? S(32f) : 0f, 0f), Vector2.zero);
                text.text = label + ": <color=#ffffff>" + value + "</color>";
                FitText(text, 10f, 18f);
            }
        }

        void HighlightSelected() {
            // Only two looks exist: the selected row gets the orange fill, pale border, white name
            // and its outline; every other row gets the neutral ones.
            var neutral = MenuArt.RoundedBox(RowFill, RowBorder, 0.07692308f, false);
            var selected = MenuArt.RoundedBox(Orange, RowSelectedBorder, 0.07692308f, false);
            foreach (var row in rows) {
                bool isSelected = row.formIndex == selectedForm;
                row.background.sprite = isSelected ? selected : neutral;
                row.name.color = isSelected ? Color.white : OffWhite;
                row.nameOutline.enabled = isSelected;
            }
        }

        // ----------------------------------------------------------------------

        // Dresses the menu's display model in the selected form (the base form until
        // the player picks one): its parts, scale, animation variant and aura.
        void UpdatePreview() {
            // Called every Refresh. A destroyed model reads as missing and triggers a new search
            // every 0.25 s; a found model is always treated as dirty. With no model change and
            // nothing dirty it returns at once.
            GameObject model = previewModel;
            if (!model) {
                modelSearchTimer -= Time.unscaledDeltaTime;
                if (modelSearchTimer > 0f) return;
                modelSearchTimer = 0.25f;
                model = FindDisplayModel(shownFighter);
                if (!model) return;
                previewDirty = true;
            }

            if (model == previewModel && !previewDirty) return;
            // The previous dressing is undone first, so the scale captured below is the model's
            // own and not an already multiplied one.
            ResetPreview();
            previewModel = model;
            previewDirty = false;

            // Form 0 until the player has picked a form or returned to this tab.
            var form = shownFighter.Forms[formPreviewActive ? selectedForm : 0];
            FighterModelController.ApplyFormParts(model.transform, form.abbreviation);
            previewOriginalScale = model.transform.localScale;
            // Example: modelScale 1.2 with bodySize 1 gives 1.2× the captured scale. bodySize is
            // floored at 0.01 so a zero can't divide.
            model.transform.localScale = previewOriginalScale * (form.modelScale / Mathf.Max(0.01f, form.bodySize));
            SetFormVariant(model, form.animationVariant);

            // The aura is parented to the model so ResetPreview can destroy it. Its DestroyOnTimer
            // components are disabled and its EffectComponent removed before it is left running.
            if (formPreviewActive && form.auraEffect) {
                previewAura = Instantiate(form.auraEffect, model.transform.position,
                    model.transform.rotation, model.transform);
                foreach (var timer in previewAura.GetComponentsInChildren<RoR2.DestroyOnTimer>(true)) timer.enabled = false;
                var effect = previewAura.GetComponent<RoR2.EffectComponent>();
                if (effect) Destroy(effect);
            }
        }

        /// <summary>
        /// Undoes UpdatePreview: it destroys the aura, restores the recorded scale, sets the parts
        /// back to "BASE" and the variant to 0. Repeat calls do nothing more because the references
        /// are cleared.
        /// </summary>
        void ResetPreview() {
            if (previewAura) Destroy(previewAura);
            previewAura = null;
            if (previewModel && previewOriginalScale != Vector3.zero)
                previewModel.transform.localScale = previewOriginalScale;
            if (previewModel) FighterModelController.ApplyFormParts(previewModel.transform, "BASE");
            if (previewModel) SetFormVariant(previewModel, 0f);
            previewOriginalScale = Vector3.zero;
            previewModel = null;
        }

        /// <summary>
        /// Only sets the float when the animator declares a "formVariant" parameter, which avoids
        /// Unity's warning for a missing parameter.
        /// </summary>
        static void SetFormVariant(GameObject model, float variant) {
            var animator = model.GetComponentInChildren<Animator>();
            if (!animator) return;
            foreach (var parameter in animator.parameters)
                if (parameter.name == "formVariant") animator.SetFloat("formVariant", variant);
        }

        // The menu's display model: a CharacterModel without a body somewhere under
        // a clone of the fighter's display prefab.
        static GameObject FindDisplayModel(FighterSurvivor fighter) {
            // Walks up each model's parents for the prefab name plus "(Clone)", the default name
            // Unity gives an instance. Models with a body are skipped, and the first match wins.
            if (fighter == null || !fighter.DisplayPrefab) return null;
            string target = fighter.DisplayPrefab.name + "(Clone)";
            foreach (var model in FindObjectsOfType<RoR2.CharacterModel>()) {
                if (model.body) continue;                               // in-round model: not the menu's
                for (var t = model.transform; t; t = t.parent)
                    if (t.name == target) return model.gameObject;
            }
            return null;
        }

        /// <summary>
        /// The built objects are only hidden, so a return to the tab reuses them. The overview and
        /// the display model go back to their own state.
        /// </summary>
        void HideMenu() {
            if (listRoot) listRoot.gameObject.SetActive(false);
            if (detailsRoot) detailsRoot.gameObject.SetActive(false);
            if (extraRoot) extraRoot.gameObject.SetActive(false);
            if (ultimateTooltip) ultimateTooltip.gameObject.SetActive(false);
            HideVanillaOverview(false);
            ResetPreview();
        }

        // Show/hide the vanilla overview through a CanvasGroup on its header's root
        // (its alpha and raycasts only), leaving the page itself active.
        void HideVanillaOverview(bool hide) {
            // An existing CanvasGroup on the header root is reused, otherwise one is added.
            // Nothing is hidden if the page itself lies under that root, since it would vanish
            // too.
            if (hide && !hiddenOverview) {
                var headerRoot = header && header.headers != null && header.headers.Count > 0
                    ? header.headers[0].headerRoot : null;
                if (!headerRoot || (listRoot && listRoot.IsChildOf(headerRoot.transform))) return;
                hiddenOverview = headerRoot.GetComponent<CanvasGroup>();
                if (!hiddenOverview) hiddenOverview = headerRoot.AddComponent<CanvasGroup>();
            }
            if (!hiddenOverview) return;
            hiddenOverview.alpha = hide ? 0f : 1f;
            hiddenOverview.blocksRaycasts = !hide;
            // Dropping the reference means the next hide looks the group up again.
            if (!hide) hiddenOverview = null;
        }

        /// <summary>
        /// Everything built lives under these three roots, so destroying them removes it all.
        /// Nulling shownFighter makes the next Refresh rebuild.
        /// </summary>
        void ClearMenu() {
            ResetPreview();
            if (listRoot) Destroy(listRoot.gameObject);
            if (detailsRoot) Destroy(detailsRoot.gameObject);
            if (extraRoot) Destroy(extraRoot.gameObject);
            listRoot = detailsRoot = extraRoot = null;
            ultimateTooltip = null;
            rows.Clear();
            shownFighter = null;
        }

        /// <summary>
        /// Returns early when nothing was built. The overview and title are restored before the
        /// label references are cleared, because SetTabTitle needs them.
        /// </summary>
        void Cleanup() {
            if (shownFighter == null && !listRoot && !infoPanel) return;
            HideVanillaOverview(false);
            SetTabTitle(null);
            ClearMenu();
            infoPanel = overviewButton = null;
            overviewButtonText = null;
            tabTextProperty = null;
            header = null;
            lastHeaderIndex = -1;
            originalTabTitle = null;
        }

        // ----------------------------------------------------------------------
        // UI helpers

        static RectTransform NewRect(string name, Transform parent) {
            // The layer is copied from the parent, and SetParent with false keeps the new rect's
            // local values instead of its world position.
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;              // the panel's layer
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Anchors to all four edges; offsetMin insets from the left and bottom, and a negative
        /// offsetMax insets from the right and top.
        /// </summary>
        static void Stretch(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax) {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin; rect.offsetMax = offsetMax;
        }

        // A row across the box: a fixed height, full width, from the top or bottom.
        static void Place(RectTransform rect, float height, float left, float right,
            float top = float.NaN, float bottom = float.NaN) {
            // A NaN top means bottom-anchored. Example: height 40, insets 21, top 17 gives
            // offsetMin.y = -57 and offsetMax.y = -17.
            bool fromTop = !float.IsNaN(top);
            rect.anchorMin = new Vector2(0f, fromTop ? 1f : 0f);
            rect.anchorMax = new Vector2(1f, fromTop ? 1f : 0f);
            rect.pivot = new Vector2(0.5f, fromTop ? 1f : 0f);
            rect.offsetMin = new Vector2(left, fromTop ? -top - height : bottom);
            rect.offsetMax = new Vector2(-right, fromTop ? -top : bottom + height);
        }

        /// <summary>
        /// Equal minimum and preferred heights make the column give the rect exactly this height.
        /// </summary>
        static void Fixed(RectTransform rect, float height) {
            var layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = height; layout.preferredHeight = height;
        }

        /// <summary>
        /// Children are stretched to full width, take their preferred heights and are never
        /// stretched to fill extra height.
        /// </summary>
        static VerticalLayoutGroup AddColumn(RectTransform rect, float spacing,
            int left = 0, int right = 0, int top = 0, int bottom = 0) {
            var group = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.padding = new RectOffset(left, right, top, bottom);
            group.childControlWidth = true; group.childControlHeight = true;
            group.childForceExpandWidth = true; group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.UpperCenter;
            return group;
        }

        // design units, scaled to the panel's width; the page scrolls if it's taller
        float S(float designUnits) => designUnits * scale;
        /// <summary>
        /// Floored at 1. Example: 21 at scale 0.64 is 13.44, which rounds to 13.
        /// </summary>
        int FontSize(float designSize) => Mathf.Max(1, Mathf.RoundToInt(designSize * scale));

        /// <summary>
        /// Text defaults to ignoring raycasts so it never blocks the buttons beneath it. Only a
        /// font named Arial is drawn bold.
        /// </summary>
        Text NewText(string name, Transform parent, Font font, float designSize, Color color,
            TextAnchor anchor) {
            var rect = NewRect(name, parent);
            var text = rect.gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = FontSize(designSize);
            text.fontStyle = font && font.name == "Arial" ? FontStyle.Bold : FontStyle.Normal;
            text.alignment = anchor;
            text.color = color;
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;              // grows downward; the page scrolls
            text.raycastTarget = false;
            return text;
        }

        // Shrink-to-fit between the design floor and ceiling (scaled down with the page).
        void FitText(Text text, float minSize, float maxSize) {
            // Best fit shrinks text only within the rect, so overflow is switched to Truncate
            // here, unlike the downward growth NewText sets up.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = FontSize(minSize);
            text.resizeTextMaxSize = FontSize(maxSize);
            text.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// The distance scales with the page. The outline is returned so callers can recolour or
        /// toggle it.
        /// </summary>
        Outline8 AddOutline(Graphic graphic, Color color, float designWidth) {
            var outline = graphic.gameObject.AddComponent<Outline8>();
            outline.color = color;
            outline.distance = S(designWidth);
            return outline;
        }

        /// <summary>
        /// Positive down moves the shadow downward, hence the negative y. The shadow follows the
        /// text's alpha.
        /// </summary>
        void AddShadow(Graphic graphic, Color color, float right, float down) {
            var shadow = graphic.gameObject.AddComponent<Shadow>();
            shadow.effectColor = color;
            shadow.effectDistance = new Vector2(S(right), -S(down));
            shadow.useGraphicAlpha = true;
        }
    }
}
