/*
 * Covers the menu-side visuals: the example model FighterTitleScreen places on the title scene,
 * extra title entries added through FighterTitleScreen.Add, the character-select display model's
 * pose and voice lines, FighterMenuIntro's per-skin voice rotation, and the sprites, colours and
 * fonts built by PlaceholderArt and MenuArt. Placed and Voices narrow global searches to one scene
 * or one model. Voices only counts sounds recorded after a count taken beforehand, so sounds from
 * earlier steps or tests are not mixed in. The static flags let the extra title entries be
 * registered once and switched on only inside the test that checks them.
 */
using System.Linq;
using CalvoTixExample;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace CalvoTix.Tests
{
    public class TitleAndArtTests
    {
        /// <summary>
        /// extrasAdded keeps FighterTitleScreen.Add from being called a second time within one
        /// process. extraEntries switches the added entries on and is cleared in finally, so other
        /// title loads place only the example model.
        /// </summary>
        static bool extraEntries, extrasAdded;

        static FighterMenuIntro[] Placed(Scene scene) => Object.FindObjectsOfType<FighterMenuIntro>().Where(m => m.gameObject.scene == scene).ToArray();
        /// <summary>
        /// A sound counts when its playing object's transform lies under the model; entries whose
        /// object is gone are skipped by the null check first. from is a count of
        /// RoR2.StandIn.Sounds taken before the action, so only newer sounds are seen.
        /// </summary>
        static AkSoundEngine.Playing[] Voices(GameObject model, int from) => RoR2.StandIn.Sounds.Skip(from).Where(p => p.gameObject && p.gameObject.transform.IsChildOf(model.transform)).ToArray();

        [Fact]
        public void TitleSceneGetsTheExampleModelOnTheGroundTurnedScaledAndSilent()
        {
            Host.Start();
            int sounds = RoR2.StandIn.Sounds.Count;
            Scene title = RoR2.StandIn.LoadTitle();
            // One second is stepped before searching, and exactly one FighterMenuIntro must then
            // be found in the title scene.
            UnityEngine.StandIn.StepSeconds(1f);
            Transform model = Placed(title).Single().transform;
            Assert.Equal("TenkaBodyDisplay(Clone)", model.name);
            // The clone stands at (2, 0, 6), turned to 160 degrees about Y, at 1.2 times the
            // display prefab's scale, and it plays no voice on the title screen.
            Assert.Equal(0f, Vector3.Distance(new Vector3(2f, 0f, 6f), model.position), 3);
            Assert.Equal(160f, model.eulerAngles.y, 2);
            Assert.Equal(Host.Tenka.DisplayPrefab.transform.localScale * 1.2f, model.localScale);
            Assert.Empty(Voices(model.gameObject, sounds));

            // Loading another scene must destroy the placed model, so Unity's null check on model
            // is false, and the lobby gets no model. With RageEnabled off the title gets none
            // either, and the setting is restored in finally.
            Scene lobby = UnityEngine.StandIn.LoadScene("lobby");
            Assert.False(model);
            Assert.Empty(Placed(lobby));
            try
            {
                TenkaPlugin.RageEnabled.Value = false;
                Assert.Empty(Placed(RoR2.StandIn.LoadTitle()));
            }
            finally { TenkaPlugin.RageEnabled.Value = true; }
        }

        [Fact]
        public void TitleEntriesLandOnGroundWithinReachAndAFailingEntrySkipsOnlyItself()
        {
            Host.Start();
            if (!extrasAdded)
            {
                extrasAdded = true;
                // While extraEntries is set, the Broken entry's enabled check throws. This must
                // skip only that entry: the failure is logged, and both markers are still placed
                // beside the single example model.
                FighterTitleScreen.Add(UnityEngine.StandIn.NewPrefab("Broken"), () => extraEntries ? throw new System.InvalidOperationException("unbound setting") : false, () => Vector3.zero, () => 1f);
                foreach (float height in new[] { 12f, 40f })
                {
                    GameObject prefab = UnityEngine.StandIn.NewPrefab("Marker" + height);
                    prefab.transform.localScale = new Vector3(2f, 2f, 2f);
                    // The foreach variable is captured fresh on each pass, so each position lambda
                    // returns its own height. Each marker prefab is scaled 2 and asks for a 0.5
                    // factor, so its placed scale is 2 × 0.5 = 1.
                    FighterTitleScreen.Add(prefab, () => extraEntries, () => new Vector3(-3f, height, 1f), () => 0.5f);
                }
            }
            try
            {
                extraEntries = true;
                Scene title = RoR2.StandIn.LoadTitle();
                Transform low = GameObject.FindObjectsOfType<Transform>().Single(t => t.name == "Marker12(Clone)");
                Transform high = GameObject.FindObjectsOfType<Transform>().Single(t => t.name == "Marker40(Clone)");
                // The marker asked for height 12 is dropped to the ground at y 0, while the one at
                // 40 keeps its height. Markers face 180 degrees and land in the title scene.
                Assert.Equal(new Vector3(-3f, 0f, 1f), low.position);
                Assert.Equal(new Vector3(-3f, 40f, 1f), high.position);
                Assert.Equal(Vector3.one, low.localScale);
                Assert.Equal(180f, low.eulerAngles.y, 2);
                Assert.Equal(title, low.gameObject.scene);
                Assert.Single(Placed(title));
                Assert.True(Host.Logged("Title screen model failed: System.InvalidOperationException: unbound setting"));
            }
            finally { extraEntries = false; }
        }

        [Fact]
        public void DisplayModelPosesThenSpeaksTheNextLineEachOpeningAndStopsWhenHidden()
        {
            Host.Start();
            string[] lines = { "Play_tenka_hello", "Play_tenka_ready" };
            string first = null;
            // The display is opened twice. Each time it must first head for the SurvivorSelect
            // state on the Body layer and stay silent for one frame. After 0.15 more seconds it
            // must play exactly one of the two lines, and the second opening's line must differ
            // from the first's. Loading the title scene must stop the voice.
            for (int opening = 0; opening < 2; opening++)
            {
                int sounds = RoR2.StandIn.Sounds.Count;
                GameObject model = RoR2.StandIn.OpenCharacterSelect(Host.Tenka.SurvivorDef).currentDisplay;
                Animator animator = model.GetComponentInChildren<Animator>();
                int bodyLayer = animator.GetLayerIndex("Body");
                UnityEngine.StandIn.Step();
                Assert.True(animator.GetNextAnimatorStateInfo(bodyLayer).IsName("SurvivorSelect"));
                Assert.Empty(Voices(model, sounds));
                UnityEngine.StandIn.StepSeconds(0.15f);
                AkSoundEngine.Playing voice = Voices(model, sounds).Single();
                Assert.Contains(voice.eventName, lines);
                if (first == null) first = voice.eventName;
                else Assert.NotEqual(first, voice.eventName);
                Assert.False(voice.stopped);
                RoR2.StandIn.LoadTitle();
                Assert.True(voice.stopped);
            }
        }

        [Fact]
        public void MenuIntroRotatesThroughASkinsLinesAndClampsTheSkinIndex()
        {
            Host.Start();
            UnityEngine.StandIn.LoadScene("lobby");
            GameObject prefab = UnityEngine.StandIn.NewPrefab("Chatter");
            var intro = prefab.AddComponent<FighterMenuIntro>();
            // With voiceDelay at 0, the line plays on the first step after activation. Each skin
            // entry is a '|'-separated list played in turn, one line per activation, wrapping
            // after the last. Skin 7 is past the two entries and clamps to the last one, giving a,
            // b, c, then a again. Skin -1 clamps to the first entry, whose single line repeats.
            intro.voiceDelay = 0f;
            intro.skinVoiceEvents = new[] { "Play_rot_one", "Play_rot_a|Play_rot_b|Play_rot_c" };
            var skins = prefab.AddComponent<ModelSkinController>();
            foreach (var (skin, expected) in new[] { (7, new[] { "Play_rot_a", "Play_rot_b", "Play_rot_c", "Play_rot_a" }), (-1, new[] { "Play_rot_one", "Play_rot_one" }) })
            {
                skins.currentSkinIndex = skin;
                GameObject model = Object.Instantiate(prefab);
                // The clone starts inactive, so each SetActive(true) counts as one opening, and
                // each SetActive(false) must stop the voice it started.
                model.SetActive(false);
                foreach (string line in expected)
                {
                    int sounds = RoR2.StandIn.Sounds.Count;
                    model.SetActive(true);
                    UnityEngine.StandIn.Step();
                    AkSoundEngine.Playing voice = Voices(model, sounds).Single();
                    Assert.Equal(line, voice.eventName);
                    model.SetActive(false);
                    Assert.True(voice.stopped);
                }
            }
        }

        [Fact]
        public void ArtGivesSilhouettesBoxesDragonBallColoursAndArialWithoutTheBundle()
        {
            Host.Start();
            // At scale 1 the silhouette is a 96 by 160 pixel sprite pivoted at its centre, (48,
            // 80), and the fill and outline share that shape.
            PlaceholderArt.HumanoidSilhouette(1f, out Sprite fill, out Sprite outline);
            foreach (Sprite s in new[] { fill, outline })
            {
                Assert.Equal(new Rect(0, 0, 96, 160), s.rect);
                Assert.Equal(new Vector2(48f, 80f), s.pivot);
            }
            int edges = 0;
            for (int y = 0; y < 160; y++)
                for (int x = 0; x < 96; x++)
                {
                    bool on = fill.texture.GetPixel(x, y).a > 0f, line = outline.texture.GetPixel(x, y).a > 0f;
                    // A pixel belongs to the outline exactly when it is filled and some pixel
                    // within two steps in x and y is empty or off the texture. The total of such
                    // edge pixels is only loosely bounded.
                    bool nearEmpty = false;
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            nearEmpty |= x + dx < 0 || y + dy < 0 || x + dx >= 96 || y + dy >= 160 || fill.texture.GetPixel(x + dx, y + dy).a == 0f;
                    Assert.Equal(on && nearEmpty, line);
                    if (line) edges++;
                }
            Assert.InRange(edges, 300, 3000);

            // Hex reads both #RRGGBB, with alpha 1, and #RRGGBBAA, so #204080 gives the bytes
            // 0x20, 0x40, 0x80 and 0xff.
            Color fillColour = MenuArt.Hex("#204080"), borderColour = MenuArt.Hex("#ffcc00ff");
            Assert.Equal(new Color32(0x20, 0x40, 0x80, 0xff), (Color32)fillColour);
            Assert.Equal("FFCC00", ColorUtility.ToHtmlStringRGB(borderColour));
            // RoundedBox builds a 130-pixel square whose 64-pixel borders leave a 2-pixel centre
            // to stretch, and that centre holds the fill. The same colours and radius return the
            // cached sprite, while a different radius gives a new one.
            Sprite box = MenuArt.RoundedBox(fillColour, borderColour, 0.1f);
            Assert.Equal(new Rect(0, 0, 130, 130), box.rect);
            Assert.Equal(new Vector4(64, 64, 64, 64), box.border);
            Assert.Equal((Color32)fillColour, (Color32)box.texture.GetPixel(65, 65));
            Assert.Same(box, MenuArt.RoundedBox(fillColour, borderColour, 0.1f));
            Assert.NotSame(box, MenuArt.RoundedBox(fillColour, borderColour, 0.2f));

            // DragonBall is a cached 132-pixel sprite. Its corner is transparent, the pixel at
            // (66, 129) near the top edge holds a dark colour, and its centre is full red with
            // more green than blue.
            Sprite ball = MenuArt.DragonBall();
            Assert.Equal(new Rect(0, 0, 132, 132), ball.rect);
            Assert.Same(ball, MenuArt.DragonBall());
            Assert.Equal(0f, ball.texture.GetPixel(0, 0).a);
            Assert.Equal(new Color32(0x5a, 0x24, 0x00, 0xff), (Color32)ball.texture.GetPixel(66, 129));
            Color centre = ball.texture.GetPixel(66, 66);
            Assert.True(centre.r == 1f && centre.g > centre.b && centre.a == 1f);

            // With no art bundle present, both fonts fall back to the same Arial font, Capsule
            // returns null and the missing bundle is logged.
            Assert.Equal("Arial", MenuArt.DisplayFont.name);
            Assert.Same(MenuArt.DisplayFont, MenuArt.BodyFont);
            Assert.Null(MenuArt.Capsule("power"));
            Assert.True(Host.Logged("No menu art bundle at"));
        }

        [Fact]
        public void SilhouettePixelsBoxCornersAndBadHex()
        {
            // At row 20, x 59 lies inside the fill away from its edge, x 65 on its edge, and x 48
            // outside it.
            PlaceholderArt.HumanoidSilhouette(1f, out Sprite fill, out Sprite outline);
            Assert.Equal((Color.white, Color.clear), (fill.texture.GetPixel(59, 20), outline.texture.GetPixel(59, 20)));
            Assert.Equal((Color.white, Color.white), (fill.texture.GetPixel(65, 20), outline.texture.GetPixel(65, 20)));
            Assert.Equal((Color.clear, Color.clear), (fill.texture.GetPixel(48, 20), outline.texture.GetPixel(48, 20)));

            Color fillColour = new Color(0f, 0f, 1f, 0.5f), border = Color.red;
            Texture2D box = MenuArt.RoundedBox(fillColour, border, 0.1f).texture;
            // The box's corners are cut away, and its outermost left and top pixels hold the
            // border colour. Inside lies the fill with its 0.5 alpha kept, and the rounded corner
            // at (18, 18) is partly transparent.
            Assert.Equal(0f, box.GetPixel(0, 0).a);
            Assert.Equal(0f, box.GetPixel(129, 129).a);
            Assert.Equal(border, box.GetPixel(0, 65));
            Assert.Equal(border, box.GetPixel(65, 129));
            Assert.Equal(fillColour, box.GetPixel(10, 65));
            Assert.InRange(box.GetPixel(18, 18).a, 0.01f, 0.99f);
            // Passing true gives a flat bottom: the bottom border shrinks to 1 and the bottom-left
            // pixel is border colour, while the top-left corner stays cut.
            Sprite top = MenuArt.RoundedBox(fillColour, border, 0.1f, true);
            Assert.Equal(new Vector4(64, 1, 64, 64), top.border);
            Assert.Equal(border, top.texture.GetPixel(0, 0));
            Assert.Equal(0f, top.texture.GetPixel(0, 129).a);

            // A string that is not valid hex yields magenta.
            Assert.Equal(Color.magenta, MenuArt.Hex("#ggg000"));
        }
    }
}
