/*
 * Builds and drives an extra HUD for the body it sits on, shown only while that body has effective
 * authority and the ShowHud setting is on. Update retries TryBuild at most every half second until
 * a game HUD targeting this body is found with its BarRoots and BottomRightCluster children. Once
 * built, Refresh reads the energy, form, mastery and flight components every frame and writes
 * fills, labels, the portrait meters and the ultimate slot. Root objects go into createdObjects,
 * so SetVisible can toggle them together and ClearCreated can destroy them. ClearCreated also
 * resets built, which makes the next Update build again.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoTix
{
    /// <summary>
    /// Adds a Fighter HUD to the stock game hud: a Ki bar under the bottom-left "BarRoots",
    /// portrait meters above it, and on the bottom-right a form panel (level box with a form-mastery bar,
    /// the form name banner, a next-form row, the ultimate slot at the right end and a notice line above it).
    /// </summary>
    public class FighterHud : MonoBehaviour
    {
        /// <summary>
        /// Handles to one bar made by CreateBar. label and rightLabel stay null when their size
        /// argument is zero: the Ki bar has both, the info row only label, and the mastery bar
        /// neither.
        /// </summary>
        private class Bar
        {
            public GameObject root;
            public RectTransform fill;
            public Image fillImage;
            public Text label;
            public Text rightLabel;
        }

        /// <summary>
        /// One portrait meter: the sprites and delegates passed to AddPortraitMeter, plus the
        /// images TryBuild creates on each build. ratio and color are called every frame without a
        /// null check; pulse, label and eyesLit may be null.
        /// </summary>
        private class Portrait
        {
            public Sprite silhouette;
            public Sprite outline;
            public Sprite eyes;
            public Func<bool> eyesLit;
            public Func<float> ratio;
            public Func<Color> color;
            public Func<bool> pulse;
            public Func<string> label;
            /// <summary>
            /// Null until a build has run. Refresh skips any portrait whose root is missing or
            /// destroyed.
            /// </summary>
            public RectTransform root;
            public Image fill;
            public Image eyesImage;
            public Image eyesGlow;
            public Text text;
        }

        private CharacterBody body;
        private EnergyController energy;
        private FormController forms;
        private MasteryController mastery;
        private FlightController flight;
        /// <summary>
        /// Used only to test whether the body is currently in FlightState when computing the net
        /// rate.
        /// </summary>
        private EntityStateMachine bodyMachine;
        private FighterSurvivor survivor;

        /// <summary>
        /// The game HUD whose targetBodyObject is this body. TryBuild sets it, and Update checks it
        /// again every frame once built.
        /// </summary>
        private HUD hud;
        private bool built;
        /// <summary>
        /// Starts at zero, so the first eligible frame tries a build immediately.
        /// </summary>
        private float searchTimer;
        private readonly List<Portrait> portraits = new List<Portrait>();
        /// <summary>
        /// Root objects owned by this component. Objects created under them are destroyed or hidden
        /// along with their parent.
        /// </summary>
        private readonly List<GameObject> createdObjects = new List<GameObject>();
        private Bar energyBar;
        private GameObject formPanel;
        private Text levelNumber, formName;
        private Bar masteryBar, infoBar;
        private Text ultimateKeyText, ultimateCost;
        private Image ultimateIcon;
        private RoR2.UI.TooltipProvider ultimateTooltip;
        /// <summary>
        /// Degrees of Y rotation that lean the form panel.
        /// </summary>
        private const float RightSkew = 6f;
        /// <summary>
        /// The form whose ultimate data was last written into the tooltip, so Refresh only rewrites
        /// the tooltip when the form changes.
        /// </summary>
        private FormDef tooltipForm;
        private Text noticeText;
        /// <summary>
        /// Seconds left before Refresh clears the notice line.
        /// </summary>
        private float noticeTimer;

        private static Font font;
        /// <summary>
        /// Loads the built-in Arial font on first use and caches it in a static field that every
        /// instance shares.
        /// </summary>
        private static Font HudFont => font ? font : (font = Resources.GetBuiltinResource<Font>("Arial.ttf"));

        private void Awake()
        {
            // Each sibling may be missing; Refresh and GetNetEnergyPerSecond test each one before
            // use.
            body = GetComponent<CharacterBody>();
            energy = GetComponent<EnergyController>();
            forms = GetComponent<FormController>();
            mastery = GetComponent<MasteryController>();
            flight = GetComponent<FlightController>();
            bodyMachine = RoR2.EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void Start()
        {
            FighterIdentity identity = GetComponent<FighterIdentity>();
            // Without a FighterIdentity, survivor stays null and the Ki bar falls back to cyan.
            survivor = identity ? identity.Survivor : null;
        }

        /// <summary>
        /// Adds a meter clipped to a character's silhouette in the portrait area. The HUD is torn down and rebuilt
        /// to include it. The slot is 68 px wide; its height follows the silhouette sprite's aspect ratio.
        /// </summary>
        public void AddPortraitMeter(Sprite silhouette, Sprite outline, Func<float> ratio, Func<Color> color,
            Func<bool> pulse = null, Func<string> label = null, Sprite eyes = null, Func<bool> eyesLit = null)
        {
            // Registering only records the meter. Destroying the current objects clears built, so
            // a later Update rebuilds with a slot for every registered meter.
            portraits.Add(new Portrait { silhouette = silhouette, outline = outline, ratio = ratio, color = color, pulse = pulse, label = label, eyes = eyes, eyesLit = eyesLit });
            built = false;
            ClearCreated();
        }

        /// <summary>Flash a small message above the form panel (e.g. when an unlock is reached).</summary>
        public void ShowNotice(string text, float duration = 2.5f)
        {
            // If nothing is built yet, only the timer is set and the text is not kept.
            if (noticeText) noticeText.text = text;
            noticeTimer = duration;
        }

        private void Update()
        {
            bool show = body && body.hasEffectiveAuthority && CalvoTixPlugin.ShowHud.Value;
            // Once built, the objects are hidden when the HUD is gone or now targets another body.
            // built stays true in that case, so this branch does not start a rebuild.
            if (!show || (built && (!hud || hud.targetBodyObject != gameObject)))
            {
                SetVisible(false);
                return;
            }

            if (!built)
            {
                // While unbuilt, a build is attempted at most every 0.5 s of unscaled time, so the
                // scan over all HUD objects does not run every frame and still runs while the game
                // is paused.
                searchTimer -= Time.unscaledDeltaTime;
                if (searchTimer > 0f) return;
                searchTimer = 0.5f;
                TryBuild();
                // No build yet, so there is nothing to show or refresh.
                if (!built) return;
            }

            SetVisible(true);
            Refresh();
        }

        /// <summary>
        /// The created objects are parented under the game's HUD, not this body, so they would
        /// outlive this component without this call.
        /// </summary>
        private void OnDestroy() => ClearCreated();

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------

        private void TryBuild()
        {
            hud = null;
            // The last HUD targeting this body wins. If none matches, hud stays null and built
            // stays false until the next attempt.
            foreach (HUD candidate in UnityEngine.Object.FindObjectsOfType<HUD>())
                if (candidate && candidate.targetBodyObject == gameObject) hud = candidate;
            if (!hud) return;

            Transform barRoots = FighterUtil.FindDeep(hud.transform, "BarRoots");
            Transform bottomRight = FighterUtil.FindDeep(hud.transform, "BottomRightCluster");
            // Both anchor points must exist; otherwise nothing is created this attempt.
            if (!barRoots || !bottomRight) return;

            // Removes the objects from any earlier build, so repeated builds do not stack copies.
            ClearCreated();
            // Every size below is in reference pixels times k. CreateFrame is given unscaled rects
            // and applies k itself, while the other helpers get rects already multiplied.
            float k = CalvoTixPlugin.HudScale.Value;
            Color barColor = survivor != null ? survivor.EnergyColor : Color.cyan;

            // Left column: the Ki bar alone sits in a compact box below BarRoots (room for label + rates).
            GameObject leftCol = new GameObject("FighterLeftBars", typeof(RectTransform));
            createdObjects.Add(leftCol);
            RectTransform leftRT = (RectTransform)leftCol.transform;
            leftRT.SetParent(barRoots, false);
            // ignoreLayout keeps BarRoots' layout group from repositioning the column, which is
            // anchored by hand below.
            leftCol.AddComponent<LayoutElement>().ignoreLayout = true;
            // The column stretches along BarRoots' bottom edge, inset 22 px on each side, with a
            // top pivot so it hangs 4 px below that edge.
            leftRT.anchorMin = new Vector2(0f, 0f);
            leftRT.anchorMax = new Vector2(1f, 0f);
            leftRT.pivot = new Vector2(0.5f, 1f);
            leftRT.offsetMin = new Vector2(22f * k, 0f);
            leftRT.offsetMax = new Vector2(-22f * k, 0f);
            leftRT.anchoredPosition = new Vector2(0f, -4f * k);
            float y = 0f;

            energyBar = CreateBar(leftRT, "FighterKiBar", barColor, 17, 13);
            PlaceRow(energyBar, y, 26f * k);
            // y grows by the row height plus a 4 px gap, so the single Ki row gives a column 30 px
            // tall at k = 1.
            y += 30f * k;
            leftRT.sizeDelta = new Vector2(leftRT.sizeDelta.x, y);

            // Portrait meters: one 74 px wide slot per meter above BarRoots' top-left corner, each
            // clipped to its silhouette and stepping 80 px further left.
            float meterX = -80f * k;
            foreach (Portrait p in portraits)
            {
                // The silhouette is scaled to 68 px wide. A 200×300 sprite gives 68·300/200 = 102,
                // so the slot is 74×108 with a 3 px border around it. With no sprite the height is
                // 100.
                float slotH = p.silhouette ? 68f * p.silhouette.rect.height / p.silhouette.rect.width : 100f;
                RectTransform slot = CreateFrame(barRoots, "FighterPortraitMeter", new Rect(0f, 0f, 74f, slotH + 6f), k);
                createdObjects.Add(slot.gameObject);
                slot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                // The slot's bottom-left corner is anchored 34·k above BarRoots' top-left corner.
                // At k = 1 the first slot spans x −80 to −6 and the next starts at −160.
                slot.anchorMin = slot.anchorMax = new Vector2(0f, 1f);
                slot.pivot = new Vector2(0f, 0f);
                slot.anchoredPosition = new Vector2(meterX, 34f * k);
                meterX -= 80f * k;
                p.root = slot;
                // The inner area is inset by the 3 px frame border. Every layer uses it, and later
                // siblings draw on top: silhouette, fill, outline, glow, eyes.
                Rect full = new Rect(3f * k, 3f * k, 68f * k, slotH * k);

                Image silh = CreateImage(slot, "Silhouette", full, new Color(0.18f, 0.18f, 0.2f, 0.95f));
                silh.sprite = p.silhouette;
                silh.preserveAspect = true;

                p.fill = CreateImage(slot, "Fill", full, Color.red);
                p.fill.sprite = p.silhouette;
                p.fill.preserveAspect = true;
                // The fill reuses the silhouette sprite as a vertical fill from the bottom, so a
                // fillAmount of 0.5 colours the lower half of the figure.
                p.fill.type = Image.Type.Filled;
                p.fill.fillMethod = Image.FillMethod.Vertical;
                p.fill.fillOrigin = (int)Image.OriginVertical.Bottom;
                p.fill.fillAmount = 0f;

                if (p.outline)
                {
                    Image line = CreateImage(slot, "Outline", full, new Color(1f, 1f, 1f, 0.9f));
                    line.sprite = p.outline;
                    line.preserveAspect = true;
                }

                // Eyes: a black sprite on the silhouette, plus a slightly larger red glow copy behind it
                // that is only shown while lit.
                if (p.eyes)
                {
                    // The glow is created before the eyes so that it draws behind them, and it
                    // starts hidden.
                    p.eyesGlow = CreateImage(slot, "EyesGlow", full, new Color(1f, 0.1f, 0.05f, 0.6f));
                    p.eyesGlow.sprite = p.eyes;
                    p.eyesGlow.preserveAspect = true;
                    p.eyesGlow.rectTransform.localScale = new Vector3(1.12f, 1.12f, 1f);
                    p.eyesGlow.gameObject.SetActive(false);
                    p.eyesImage = CreateImage(slot, "Eyes", full, Color.black);
                    p.eyesImage.sprite = p.eyes;
                    p.eyesImage.preserveAspect = true;
                }

                // The label sits 17·k below the slot's bottom edge.
                p.text = CreateText(slot, "Label", 11, TextAnchor.MiddleCenter, new Rect(0f, -17f * k, 74f * k, 15f * k));
            }

            // Right column: Level box at the left, the form name banner top middle with the next-form row
            // under it, and the ultimate slot at the right end.
            formPanel = new GameObject("FighterFormPanel", typeof(RectTransform));
            createdObjects.Add(formPanel);
            RectTransform panelRT = (RectTransform)formPanel.transform;
            panelRT.SetParent(bottomRight, false);
            // The panel's bottom-right pivot is anchored at the cluster's top-right corner. The
            // panel is 450×84, placed 24·k above the cluster and 20·k in from its right edge.
            panelRT.anchorMin = panelRT.anchorMax = new Vector2(1f, 1f);
            panelRT.pivot = new Vector2(1f, 0f);
            panelRT.sizeDelta = new Vector2(450f, 84f) * k;
            panelRT.anchoredPosition = new Vector2(-20f * k, 24f * k);
            panelRT.rotation = Quaternion.Euler(0f, RightSkew, 0f); // leans the whole panel
            // Excluded from the cluster's layout group so the manual placement holds.
            formPanel.AddComponent<LayoutElement>().ignoreLayout = true;

            // Level frame: "Level" on top, the number below it, and along the bottom edge the mastery bar
            // (progress toward the next form).
            RectTransform levelFrame = CreateFrame(panelRT, "LevelBox", new Rect(0f, 0f, 88f, 84f), k);
            CreateText(levelFrame, "LevelLabel", 14, TextAnchor.UpperCenter, new Rect(0f, 62f * k, 88f * k, 20f * k)).text = "Level";
            levelNumber = CreateText(levelFrame, "LevelNumber", 40, TextAnchor.MiddleCenter, new Rect(0f, 8f * k, 88f * k, 52f * k));
            masteryBar = CreateBar(levelFrame, "MasteryBar", Color.white, 0, 0);
            // The rect is pre-scaled because PlaceAt does not apply k.
            PlaceAt(masteryBar, new Rect(6f * k, 5f * k, 76f * k, 5f * k)); // below the level number, just above the frame's bottom edge

            // Starts at x 94, after the 88 px level box and a 6 px gap, and fills the top 40 px of
            // the 84 px panel.
            RectTransform nameFrame = CreateFrame(panelRT, "FormNameRow", new Rect(94f, 44f, 276f, 40f), k);
            formName = CreateText(nameFrame, "FormName", 19, TextAnchor.MiddleCenter, null);

            // Second row: the next-form meter, mastery-bar styled and tinted by the current form.
            infoBar = CreateBar(panelRT, "InfoRow", Color.white, 15, 0);
            // The info row fills the lower 38 px under the name row, with the same x and width.
            PlaceAt(infoBar, new Rect(94f * k, 0f, 276f * k, 38f * k));

            // Ultimate slot right of the form name box, with its key shown above it.
            ultimateKeyText = CreateText(panelRT, "UltimateKey", 18, TextAnchor.LowerCenter,
                new Rect(382f * k, 86f * k, 68f * k, 22f * k));
            // x 382 = 94 + 276 + 12, so the slot ends at 450, the panel's right edge. The key text
            // above it, at y 86, rises above the panel's top.
            RectTransform ultSlot = CreateFrame(panelRT, "UltimateSlot", new Rect(382f, 4f, 68f, 68f), k);
            ultimateIcon = CreateImage(ultSlot, "UltimateIcon", new Rect(6f * k, 6f * k, 56f * k, 56f * k), Color.clear);
            ultimateCost = CreateText(ultSlot, "UltimateCost", 12, TextAnchor.LowerRight, new Rect(0f, 2f * k, 64f * k, 16f * k));
            // Raycasting is turned back on only for this frame, where the tooltip provider is
            // attached; CreateImage turns it off on every other image.
            ultSlot.GetComponent<Image>().raycastTarget = true;
            ultimateTooltip = ultSlot.gameObject.AddComponent<RoR2.UI.TooltipProvider>();
            ultimateTooltip.bodyColor = new Color(0.6f, 0.6f, 0.6f);
            // Forces the first Refresh after a build to fill the new tooltip.
            tooltipForm = null;

            // Placed at y 110, above the key text, spanning the level box and the name row.
            noticeText = CreateText(panelRT, "Notice", 20, TextAnchor.LowerCenter, new Rect(0f, 110f * k, 370f * k, 28f * k));
            noticeText.color = new Color(1f, 0.85f, 0.4f);
            noticeText.text = "";

            // Set only after every piece exists; an early return leaves built false, and Update
            // retries.
            built = true;
        }

        /// <summary>
        /// A bar: a translucent dark background with a colored fill inset by 2 px, plus an optional centered
        /// label and an optional right-aligned label.
        /// </summary>
        private Bar CreateBar(Transform parent, string name, Color color, int labelSize, int rightSize)
        {
            // The fill stretches over the background inset by 2 unscaled px. SetFill then narrows
            // it by moving its right anchor.
            GameObject obj = new GameObject(name, typeof(RectTransform));
            createdObjects.Add(obj);
            RectTransform rt = (RectTransform)obj.transform;
            rt.SetParent(parent, false);
            Image bg = obj.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.6f);
            bg.raycastTarget = false;

            GameObject fillObj = new GameObject("Fill", typeof(RectTransform));
            RectTransform fillRT = (RectTransform)fillObj.transform;
            fillRT.SetParent(rt, false);
            fillRT.anchorMin = Vector2.zero;
            fillRT.anchorMax = Vector2.one;
            fillRT.offsetMin = new Vector2(2f, 2f);
            fillRT.offsetMax = new Vector2(-2f, -2f);
            Image fill = fillObj.AddComponent<Image>();
            fill.color = color;
            fill.raycastTarget = false;

            Bar bar = new Bar { root = obj, fill = fillRT, fillImage = fill };
            // Labels stretch across the bar with 6 px side insets, as CreateText does when no
            // placement is given.
            if (labelSize > 0) bar.label = CreateText(rt, "Label", labelSize, TextAnchor.MiddleCenter, null);
            if (rightSize > 0) bar.rightLabel = CreateText(rt, "RightLabel", rightSize, TextAnchor.MiddleRight, null);
            return bar;
        }

        /// <summary>Places a bar as a full-width row, the given distance down from the top of its parent.</summary>
        private static void PlaceRow(Bar bar, float y, float height)
        {
            // Top-stretch anchors with a zero width delta make the bar exactly as wide as its
            // parent. y is measured down from the parent's top.
            RectTransform rt = (RectTransform)bar.root.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -y);
            rt.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>Places a bar at an explicit position inside a framed UI element.</summary>
        private static void PlaceAt(Bar bar, Rect r)
        {
            // Anchored at the parent's bottom-left; the caller passes an already scaled rect.
            RectTransform rt = (RectTransform)bar.root.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(r.x, r.y);
            rt.sizeDelta = new Vector2(r.width, r.height);
        }

        /// <summary>Simple rectangular UI frame: a grey border with a near-black inner area, positioned by pixel offsets from the parent's bottom-left.</summary>
        private RectTransform CreateFrame(Transform parent, string name, Rect r, float scale)
        {
            // The returned border image is the parent for the frame's contents. Its 3 px inset
            // inner panel was created first, so those contents draw over it.
            Image bg = CreateImage(parent, name, new Rect(r.x * scale, r.y * scale, r.width * scale, r.height * scale),
                new Color(0.45f, 0.45f, 0.48f, 0.9f));
            CreateImage(bg.transform, "Inner",
                new Rect(3f * scale, 3f * scale, (r.width - 6f) * scale, (r.height - 6f) * scale),
                new Color(0.04f, 0.04f, 0.05f, 0.92f));
            return (RectTransform)bg.transform;
        }

        /// <summary>
        /// A bottom-left anchor and pivot make r.x and r.y pixel offsets from the parent's
        /// bottom-left corner. Raycasting is off so images do not block clicks.
        /// </summary>
        private Image CreateImage(Transform parent, string name, Rect r, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)obj.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(r.x, r.y);
            rt.sizeDelta = new Vector2(r.width, r.height);
            Image image = obj.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>Text either overlays the whole rect with side insets, or (placement given) gets its own pixel-sized, bottom-left-anchored rect.</summary>
        private Text CreateText(Transform parent, string name, int fontSize, TextAnchor anchor, Rect? placement)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)obj.transform;
            rt.SetParent(parent, false);
            if (placement.HasValue)
            {
                Rect r = placement.Value;
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = Vector2.zero;
                rt.anchoredPosition = new Vector2(r.x, r.y);
                rt.sizeDelta = new Vector2(r.width, r.height);
            }
            else
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = new Vector2(6f, 0f);
                rt.offsetMax = new Vector2(-6f, 0f);
            }
            Text text = obj.AddComponent<Text>();
            text.font = HudFont;
            // The size is scaled by HudScale with a floor of 8: 11 at scale 0.6 gives 6.6, rounds
            // to 7, and is raised to 8.
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(fontSize * CalvoTixPlugin.HudScale.Value));
            text.fontStyle = FontStyle.Bold;
            text.alignment = anchor;
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // Best fit may shrink text down to 8 but never past the scaled size, so long form
            // names fit their box.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 8;
            text.resizeTextMaxSize = text.fontSize;
            Outline outline = obj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.8f);
            return text;
        }

        // ------------------------------------------------------------------
        // Refresh
        // ------------------------------------------------------------------

        private void Refresh()
        {
            if (energy && energyBar != null)
            {
                SetFill(energyBar, energy.Ratio);
                // Values are rounded to whole numbers, e.g. "37 / 120".
                energyBar.label.text = $"{energy.Current:0} / {energy.Max:0}";
                float net = GetNetEnergyPerSecond();
                // A positive rate of 1.5 shows "+1.5/s" in white; −3.5 shows "−3.5/s" in a red
                // tint.
                energyBar.rightLabel.text = $"{(net >= 0f ? "+" : "")}{net:0.0}/s";
                energyBar.rightLabel.color = net >= 0f ? Color.white : new Color(1f, 0.55f, 0.5f);
            }

            foreach (Portrait p in portraits)
            {
                if (!p.root) continue;
                // The delegate's value is clamped to the range 0 to 1.
                p.fill.fillAmount = Mathf.Clamp01(p.ratio());
                p.fill.color = p.color();
                // Pulse (not blink): a gentle scale throb reads as active without strobing.
                float scale = p.pulse != null && p.pulse() ? 1f + 0.06f * Mathf.Sin(Time.unscaledTime * 10f) : 1f;
                p.root.localScale = Vector3.one * scale;
                p.text.text = p.label != null ? p.label() : "";
                if (p.eyesImage)
                {
                    // Lit eyes show the sprite untinted over a pulsing red glow; unlit they stay pure black.
                    bool lit = p.eyesLit != null && p.eyesLit();
                    p.eyesImage.color = lit ? Color.white : Color.black;
                    p.eyesGlow.gameObject.SetActive(lit);
                    // The glow alpha swings between 0.2 and 0.7, about every 0.79 s.
                    if (lit) p.eyesGlow.color = new Color(1f, 0.1f, 0.05f, 0.45f + 0.25f * Mathf.Sin(Time.unscaledTime * 8f));
                }
            }

            FormDef form = forms ? forms.CurrentForm : null;
            // With no current form, or no name text, the whole form panel keeps whatever was last
            // written to it.
            if (form != null && formName)
            {
                formName.text = form.displayName;
                formName.color = form.color;
                if (mastery)
                {
                    // Shows the mastery level for the current form, not the body's level.
                    levelNumber.text = MasteryController.GetLevel(body, form).ToString();
                    SetFill(masteryBar, mastery.CurrentFormProgress);
                    masteryBar.fillImage.color = form.color;
                    FormDef next = mastery.GetNextLockedForm(out int nextLevel);
                    SetFill(infoBar, mastery.CurrentFormProgress); // the next form's row tracks the same progress as the mastery bar
                    // Same progress as the mastery bar, in the form's colour at 35% alpha.
                    infoBar.fillImage.color = new Color(form.color.r, form.color.g, form.color.b, 0.35f);
                    // GetNextLockedForm returning null means no form is left to unlock.
                    infoBar.label.text = next != null ? $"Next: {next.displayName} ({nextLevel} Lv)" : "All forms unlocked";
                }
                // Rewritten every frame, so a rebound key shows up without a rebuild.
                ultimateKeyText.text = CalvoTixPlugin.UltimateKey.Value.ToString();
                if (form != tooltipForm)
                {
                    tooltipForm = form;
                    // The tooltip shows only when the form has both an ultimate state and a
                    // description. The title falls back to "Ultimate" and is tinted halfway toward
                    // black.
                    ultimateTooltip.enabled = form.ultimateState != null && !string.IsNullOrEmpty(form.ultimateDescription);
                    ultimateTooltip.overrideTitleText = string.IsNullOrEmpty(form.ultimateName) ? "Ultimate" : form.ultimateName;
                    ultimateTooltip.overrideBodyText = form.ultimateDescription;
                    ultimateTooltip.titleColor = Color.Lerp(form.color, Color.black, 0.5f);
                }
                if (form.ultimateState != null)
                {
                    // Affordable means current energy is at least the cost: 50 energy against a 60
                    // cost dims the icon.
                    bool afford = energy && energy.Current >= form.ultimateEnergyCost;
                    if (form.ultimateIcon)
                    {
                        ultimateIcon.sprite = form.ultimateIcon;
                        ultimateIcon.color = Color.white;
                    }
                    else
                    {
                        ultimateIcon.sprite = null;
                        ultimateIcon.color = form.color;
                    }
                    // Multiplies RGB by 0.4 and keeps alpha, so a white icon becomes (0.4, 0.4,
                    // 0.4, 1). The colour is reset above every frame, so the dimming never
                    // compounds.
                    if (!afford) ultimateIcon.color *= new Color(0.4f, 0.4f, 0.4f, 1f);
                    ultimateCost.text = $"{form.ultimateEnergyCost:0}";
                }
                else
                {
                    // With no ultimate, the icon is hidden through a clear colour and its old
                    // sprite is left in place.
                    ultimateIcon.color = Color.clear;
                    ultimateCost.text = "";
                }
            }

            if (noticeTimer > 0f)
            {
                // When the timer runs out, the notice text is cleared.
                noticeTimer -= Time.deltaTime;
                if (noticeTimer <= 0f && noticeText) noticeText.text = "";
            }
        }

        /// <summary>Ki change per second right now: regen (+ charge while charging) minus form upkeep (suppressed while charging).</summary>
        private float GetNetEnergyPerSecond()
        {
            // Starts from EnergyController's shared regen and adds the drains computed here.
            // Example: regen 2 and a non-base form draining 5 with both multipliers at 1 gives
            // −3/s, or 2 + ChargePerSecond while charging.
            float net = energy.GetRegenPerSecond();
            if (energy.Charging) net += energy.ChargePerSecond;
            FormDef form = forms ? forms.CurrentForm : null;
            if (form != null && !form.IsBaseForm && !energy.Charging)
                net -= form.energyDrainPerSecond * MasteryController.GetDrainMult(body, form) * CalvoTixPlugin.FormEnergyDrainMult.Value;
            // Flight drain applies only while the body state machine is in FlightState. Sprinting
            // multiplies it by FlightState.BoostDrainMult.
            if (flight && bodyMachine && bodyMachine.state is FlightState) net -= flight.DrainPerSecond * (body.isSprinting ? FlightState.BoostDrainMult : 1f);
            return net;
        }

        private static void SetFill(Bar bar, float ratio)
        {
            // A null bar, or one whose objects were destroyed, is ignored.
            if (bar == null || !bar.fill) return;
            // Only the right anchor moves: a ratio of 0.25 leaves the fill a quarter of the inner
            // width.
            bar.fill.anchorMax = new Vector2(Mathf.Clamp01(ratio), 1f);
        }

        private void SetVisible(bool visible)
        {
            // Destroyed entries are skipped, and objects already in the wanted state are left
            // alone.
            foreach (GameObject obj in createdObjects)
                if (obj && obj.activeSelf != visible) obj.SetActive(visible);
        }

        private void ClearCreated()
        {
            foreach (GameObject obj in createdObjects)
                if (obj) UnityEngine.Object.Destroy(obj);
            createdObjects.Clear();
            energyBar = null;
            formPanel = null;
            // The next eligible Update will build again.
            built = false;
        }
    }
}
