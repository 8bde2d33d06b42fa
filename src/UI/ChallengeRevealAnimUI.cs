/*
 * Shows a timed reveal of assigned challenges as a row of cards, each spinning through random
 * challenge names before settling on its real challenge. Depending on the challenge, a card may
 * then spin a target-player wheel or swap a twinned challenge in, and every card holds before
 * fading out. PlayRevealAnimation builds the card list, name pools and flags and arms the timer.
 * Update advances _animTime after an optional start delay, pausing while loading or passed out on
 * the beach. OnGUI redraws every card each frame purely from _animTime, and Update calls ShowHud
 * on the challenges HUD once the total duration has elapsed.
 */
using PeakChallengeMod.Managers;
using PeakChallengeMod.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeakChallengeMod.UI
{
    public class ChallengeRevealAnimUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened component is the one other code reaches.
        /// </summary>
        public static ChallengeRevealAnimUI Instance { get; private set; }

        /// <summary>
        /// Cards in draw order, left to right, with each bonus sub-challenge card placed right
        /// after the challenge that carries it.
        /// </summary>
        private List<AssignedChallenge> _challengesToReveal = new List<AssignedChallenge>();
        /// <summary>
        /// Names cycled on the target wheel. After PlayRevealAnimation it is never empty because it
        /// falls back to four placeholder names, which keeps the modulo in OnGUI from dividing by
        /// zero.
        /// </summary>
        private List<string> _playerNamesPool = new List<string>();
        /// <summary>
        /// Names shown while a card is still spinning, used when drawing by category is off or for
        /// bonus cards.
        /// </summary>
        private List<string> _allChallengeNamesPool = new List<string>();
        /// <summary>
        /// One list per category value, filled for every enum member so lookups in OnGUI find an
        /// entry.
        /// </summary>
        private Dictionary<ChallengeCategory, List<string>> _categoryChallengeNamesPool = new Dictionary<ChallengeCategory, List<string>>();

        private bool _isPlaying = false;
        private float _animTime = 0f;
        /// <summary>
        /// Seconds still to wait before _animTime starts counting; OnGUI draws nothing while it is
        /// positive.
        /// </summary>
        private float _delayRemaining = 0f;

        private const float RUN_START_DELAY = 5.0f;
        private const float ROULETTE_DURATION = 2.4f;
        private const float WHEEL_TARGET_DURATION = 1.8f;
        private const float HOLD_DURATION = 4.2f;

        private bool _isCampfireRefresh = false;
        /// <summary>
        /// Either this flag or _hasAnyReciprocalTwin adds a wheel phase to the total duration.
        /// </summary>
        private bool _hasAnyTargetWheel = false;
        private bool _hasAnyReciprocalTwin = false;

        private GUIStyle _bannerStyle;
        private GUIStyle _cardTitleStyle;
        private GUIStyle _cardDescStyle;
        private GUIStyle _badgeStyle;
        private GUIStyle _wheelStyle;
        private Texture2D _darkBgTex;
        private Texture2D _cardBgTex;

        /// <summary>
        /// True during the start delay as well, since _isPlaying is set before the delay counts
        /// down.
        /// </summary>
        public bool IsPlayingOrDelayed => _isPlaying;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// A null or empty list returns without touching state, so any reveal already playing
        /// continues unchanged.
        /// </summary>
        public void PlayRevealAnimation(List<AssignedChallenge> challenges, bool isCampfireRefresh, List<string> allPlayerNames, bool skipDelay = false)
        {
            if (challenges == null || challenges.Count == 0) return;

            _challengesToReveal = new List<AssignedChallenge>();
            foreach (var ch in challenges)
            {
                _challengesToReveal.Add(ch);
                // A challenge with a bonus sub-challenge produces two cards: the challenge itself,
                // then a bonus card with no target wheel that copies the parent's temporary and
                // cancelled flags.
                if (!string.IsNullOrEmpty(ch.BonusSubChallengeId))
                {
                    var def = ChallengeCatalog.GetById(ch.BonusSubChallengeId);
                    // Name falls back from the explicit name, to the catalog entry's name, to the
                    // raw id; the description falls back to the catalog's, then to an empty
                    // string.
                    string bonusName = string.IsNullOrEmpty(ch.BonusSubChallengeName) ? def?.Name ?? ch.BonusSubChallengeId : ch.BonusSubChallengeName;
                    string bonusDesc = string.IsNullOrEmpty(ch.BonusSubChallengeDescription) ? def?.Description ?? "" : ch.BonusSubChallengeDescription;
                    // The catalog category wins over the one stored on the challenge whenever the
                    // id is found.
                    var bonusCat = def != null ? def.Category : ch.BonusSubChallengeCategory;

                    _challengesToReveal.Add(new AssignedChallenge
                    {
                        ChallengeId = ch.BonusSubChallengeId,
                        Name = bonusName,
                        Description = bonusDesc,
                        Category = bonusCat,
                        IsTemporary = ch.IsTemporary,
                        RequiresTargetPlayer = false,
                        IsBonusOfSacrificiel = true,
                        IsCancelled = ch.IsCancelled
                    });
                }
            }
            
            _isCampfireRefresh = isCampfireRefresh;
            _playerNamesPool = allPlayerNames != null && allPlayerNames.Count > 0 ? new List<string>(allPlayerNames) : new List<string> { "Scout #1", "Scout #2", "Scout #3", "Scout #4" };
            _allChallengeNamesPool = ChallengeCatalog.Config.Challenges.Where(c => c.Enabled).Select(c => c.Name).ToList();
            // Keeps the rolling-name pool non-empty so the modulo in OnGUI always has a divisor.
            if (_allChallengeNamesPool.Count == 0) _allChallengeNamesPool.Add("Malus Mystère");

            _categoryChallengeNamesPool.Clear();
            foreach (ChallengeCategory cat in Enum.GetValues(typeof(ChallengeCategory)))
            {
                var catNames = ChallengeCatalog.Config.Challenges.Where(c => c.Enabled && c.Category == cat).Select(c => c.Name).ToList();
                // A category with no enabled challenges borrows the full pool, so its spinning
                // card still shows names.
                if (catNames.Count == 0) catNames = new List<string>(_allChallengeNamesPool);
                _categoryChallengeNamesPool[cat] = catNames;
            }

            // Only cards that will actually show a named target count, so the extra wheel time is
            // not added for targetless cards.
            _hasAnyTargetWheel = _challengesToReveal.Any(c => c.RequiresTargetPlayer && !string.IsNullOrEmpty(c.TargetPlayerName));
            _hasAnyReciprocalTwin = _challengesToReveal.Any(c => c.IsReciprocalTwin && !string.IsNullOrEmpty(c.ReplacedChallengeName));
            // Campfire refreshes and explicit skips start at once; a run start waits five seconds
            // first.
            _delayRemaining = (isCampfireRefresh || skipDelay) ? 0f : RUN_START_DELAY;
            _animTime = 0f;
            _isPlaying = true;
        }

        private float GetTotalDuration()
        {
            // Example: with no wheels the reveal lasts 2.4 + 4.2 = 6.6 s, with a target wheel 8.4
            // s, and with a reciprocal twin 2.4 + 1.8 + 4.2 + 1.0 = 9.4 s.
            return ROULETTE_DURATION + ((_hasAnyTargetWheel || _hasAnyReciprocalTwin) ? WHEEL_TARGET_DURATION : 0f) + HOLD_DURATION + (_hasAnyReciprocalTwin ? 1.0f : 0f);
        }

        // Clears the reveal at once, e.g. when stepping into the airport
        public void HideImmediately()
        {
            // Unlike a natural finish in Update, this does not call ShowHud.
            _isPlaying = false;
            _delayRemaining = 0f;
            _challengesToReveal.Clear();
        }

        private void Update()
        {
            if (!_isPlaying) return;

            var localChar = Character.localCharacter;
            // Pausing here freezes both the start delay and the animation clock, so the reveal
            // resumes where it left off.
            if (LoadingScreenHandler.loading || (localChar != null && localChar.data != null && localChar.data.passedOutOnTheBeach > 0f))
            {
                return;
            }

            if (_delayRemaining > 0f)
            {
                // The delay may overshoot below zero; the leftover is discarded and _animTime
                // starts advancing on the next frame.
                _delayRemaining -= Time.deltaTime;
                return;
            }

            _animTime += Time.deltaTime;
            float totalDuration = GetTotalDuration();
            // Checked after adding the frame's time, so the final fade in OnGUI reaches zero alpha
            // at about the moment playback stops.
            if (_animTime >= totalDuration)
            {
                _isPlaying = false;
                // The HUD is only shown when the reveal runs to completion.
                ActiveChallengesHudUI.Instance?.ShowHud();
            }
        }

        private void EnsureStyles()
        {
            // The two background textures are built once and reused on every frame.
            if (_darkBgTex == null)
            {
                _darkBgTex = MakeTex(2, 2, new Color(0.06f, 0.06f, 0.09f, 0.92f));
                _cardBgTex = MakeTex(2, 2, new Color(0.13f, 0.14f, 0.19f, 0.96f));
            }

            // GUI.skin can only be read inside OnGUI, which is why styles are built lazily from
            // there rather than in Awake.
            if (_bannerStyle == null)
            {
                _bannerStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 24,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
                _bannerStyle.normal.textColor = Color.white;

                _cardTitleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 20,
                    fontStyle = FontStyle.Bold,
                    richText = true,
                    wordWrap = true
                };
                _cardTitleStyle.normal.textColor = Color.white;

                _cardDescStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontSize = 14,
                    richText = true,
                    wordWrap = true
                };
                _cardDescStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);

                _badgeStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 12,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };


                _wheelStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
            }
        }

        private void OnGUI()
        {
            // Nothing is drawn before the delay has run out, even though _isPlaying is already
            // true.
            if (!_isPlaying || _delayRemaining > 0f || _challengesToReveal.Count == 0) return;
            var localChar = Character.localCharacter;
            if (LoadingScreenHandler.loading || (localChar != null && localChar.data != null && localChar.data.passedOutOnTheBeach > 0f))
            {
                return;
            }
            // Entering the airport cancels the reveal outright instead of pausing it like the
            // loading and beach checks.
            if (localChar != null && localChar.inAirport) { HideImmediately(); return; }

            EnsureStyles();

            float totalDuration = GetTotalDuration();
            float alpha = 1f;
            // Fades in over the first 0.35 s and out over the last 0.65 s. Example: with a total
            // of 6.6 s, at 6.3 s alpha is 0.3 / 0.65 ≈ 0.46.
            if (_animTime < 0.35f) alpha = Mathf.Clamp01(_animTime / 0.35f);
            else if (_animTime > totalDuration - 0.65f) alpha = Mathf.Clamp01((totalDuration - _animTime) / 0.65f);

            Color oldColor = GUI.color;
            // GUI.color tints all later drawing, including DrawBorder, so this alpha fades the
            // whole overlay; it is restored at the end of OnGUI.
            GUI.color = new Color(1f, 1f, 1f, alpha);

            float screenWidth = Screen.width;
            float screenHeight = Screen.height;
            int count = _challengesToReveal.Count;
            // Cards are capped at 330 px wide. Example: a 1920 px screen and 8 cards give
            // (1800/8) − 16 = 209 px. With 18 px gaps, the row then spans 8·209 + 7·18 = 1798 px.
            float cardW = Mathf.Min(330f, (screenWidth - 120f) / Mathf.Max(1, count) - 16f);
            float cardH = 235f;
            // count is at least 1 here because an empty list returns early, so the gap term is
            // never negative.
            float totalW = count * cardW + (count - 1) * 18f;
            float startX = (screenWidth - totalW) * 0.5f;
            float y = screenHeight * 0.14f;

            // The banner is centred, 64 px above the cards, at least 560 px wide and otherwise 20
            // px wider than the card row on each side.
            Rect bannerRect = new Rect((screenWidth - Mathf.Max(totalW + 40f, 560f)) * 0.5f, y - 64f, Mathf.Max(totalW + 40f, 560f), 50f);
            GUI.DrawTexture(bannerRect, _darkBgTex);
            string bannerTitle = _isCampfireRefresh ? "<color=#FF9933>--- FEU DE CAMP ALLUMÉ : NOUVEAUX MALUS TEMPORAIRES ---</color>" : "<color=#FFDD44>--- DÉBUT D'ASCENSION : ATTRIBUTION DES DÉFIS ---</color>";
            GUI.Label(bannerRect, bannerTitle, _bannerStyle);

            for (int i = 0; i < count; i++)
            {
                var ch = _challengesToReveal[i];
                // Cards stop one after another between 65% and 100% of the roulette time. Example
                // with 4 cards: the first stops at 2.4 × 0.7375 ≈ 1.77 s, and the last at exactly
                // 2.4 s.
                float stopTime = ROULETTE_DURATION * (0.65f + 0.35f * ((i + 1) / (float)count));
                bool stopped = _animTime >= stopTime;

                bool isTwin = ch.IsReciprocalTwin && !string.IsNullOrEmpty(ch.ReplacedChallengeName);
                // A twin card shows its replaced challenge until WHEEL_TARGET_DURATION after its
                // own stop, then swaps to the new one.
                float replaceTime = stopTime + WHEEL_TARGET_DURATION;
                bool showNewName = !isTwin || _animTime >= replaceTime;

                // Rolling covers the final 0.45 s before a twin's swap; justReplaced covers the
                // first 0.55 s after it.
                bool isRolling = stopped && !showNewName && _animTime >= replaceTime - 0.45f;
                bool justReplaced = isTwin && showNewName && (_animTime - replaceTime < 0.55f);

                float shakeX = 0f;
                float shakeY = 0f;
                
                // On stopping, the card hops up to 12 px along half a sine wave over 0.25 s.
                if (stopped && (_animTime - stopTime) < 0.25f)
                {
                    shakeY = -Mathf.Sin((_animTime - stopTime) / 0.25f * Mathf.PI) * 12f;
                }

                if (isRolling)
                {
                    // frenzy ramps from 0 to 1 across the rolling window, so the shake grows until
                    // the swap.
                    float frenzy = (_animTime - (replaceTime - 0.45f)) / 0.45f;
                    shakeX = Mathf.Sin(_animTime * 70f) * (5f * frenzy);
                    shakeY += Mathf.Cos(_animTime * 60f) * (2.5f * frenzy);
                }
                else if (justReplaced)
                {
                    // After the swap the horizontal shake decays linearly to zero while the card
                    // makes one 16 px hop.
                    float flash = (_animTime - replaceTime) / 0.55f;
                    float flashDecay = 1f - flash;
                    shakeX = Mathf.Sin(flash * Mathf.PI * 6f) * 10f * flashDecay;
                    shakeY = -Mathf.Sin(flash * Mathf.PI) * 16f;
                }

                Rect cardRect = new Rect(startX + i * (cardW + 18f) + shakeX, y + shakeY, cardW, cardH);
                GUI.DrawTexture(cardRect, _cardBgTex);

                // Until the swap, a twin card uses the replaced challenge's category for its
                // colour, label and rolling pool.
                var cat = isTwin && !showNewName ? ch.ReplacedChallengeCategory : ch.Category;
                Color catColor = GetCategoryColor(cat);
                Color currentBorderColor = catColor;

                if (isRolling)
                {
                    currentBorderColor = Color.Lerp(catColor, new Color(1f, 0.35f, 0.85f), 0.5f + 0.5f * Mathf.Sin(_animTime * 40f));
                }
                else if (justReplaced)
                {
                    float flashDecay = 1f - (_animTime - replaceTime) / 0.55f;
                    currentBorderColor = Color.Lerp(new Color(1f, 0.4f, 0.85f), Color.white, flashDecay);
                }
                else if (isTwin && showNewName)
                {
                    currentBorderColor = new Color(1f, 0.42f, 0.85f);
                }

                // The border thickens from 1.5 to 3 px once the card has stopped.
                DrawBorder(cardRect, currentBorderColor, stopped ? 3f : 1.5f);

                string tagName = ch.IsBonusOfSacrificiel ? "MALUS SACRIFICIEL" : GetCategoryLabel(cat);
                string tempTag = ch.IsTemporary ? "TEMPORAIRE (FEU)" : "PERMANENT";
                string hexCat = ColorUtility.ToHtmlStringRGB(catColor);
                Rect badgeRect = new Rect(cardRect.x + 8, cardRect.y + 8, cardRect.width - 16, 22);

                string badgeText;
                // A swapped twin shows the pairing tag, a bonus card shows the sacrifice tag plus
                // its own category, and every other card shows its category and duration.
                if (isTwin && showNewName) badgeText = $"<color=#FF66CC>[JUMELAGE — REMPLACÉ]</color> • <color=#CCCCCC>{tempTag}</color>";
                else if (ch.IsBonusOfSacrificiel) badgeText = $"<color=#FF5555>[{tagName}]</color> • <color=#{hexCat}>{GetCategoryLabel(ch.Category)}</color>";
                else badgeText = $"<color=#{hexCat}>[{tagName}]</color> • <color=#CCCCCC>{tempTag}</color>";
                GUI.Label(badgeRect, badgeText, _badgeStyle);

                if (!stopped)
                {
                    List<string> pool;
                    // The category pool is only used when the config draws by category and the
                    // card is not a bonus card; otherwise names come from the full pool.
                    if (ChallengeCatalog.Config.DrawByCategory && !ch.IsBonusOfSacrificiel && _categoryChallengeNamesPool.TryGetValue(cat, out var catNames) && catNames.Count > 0) pool = catNames;
                    else pool = _allChallengeNamesPool;

                    // Names advance 18 per second, offset by 3 per card so neighbours differ.
                    // Example: at 1.0 s, card 2 with 10 names shows index floor(18 + 6) % 10 = 4.
                    int rollingNameIndex = Mathf.FloorToInt(_animTime * 18f + i * 3) % pool.Count;
                    string rollingName = pool[rollingNameIndex];
                    Rect innerRect = new Rect(cardRect.x + 12, cardRect.y + 55, cardRect.width - 24, 60);
                    string prefix = ch.IsBonusOfSacrificiel ? "Malus : " : ">> ";
                    GUI.Label(innerRect, $"<color=#AAAAAA>{prefix}{rollingName}...</color>", _cardTitleStyle);
                }
                else if (isTwin && !showNewName)
                {
                    // Between stopping and swapping, a twin card shows the challenge it is about
                    // to lose.
                    GUI.Label(new Rect(cardRect.x + 10, cardRect.y + 32, cardRect.width - 20, 36), $"<color=#{hexCat}>{ch.ReplacedChallengeName}</color>", _cardTitleStyle);
                    GUI.Label(new Rect(cardRect.x + 12, cardRect.y + 70, cardRect.width - 24, 110), ch.ReplacedChallengeDescription, _cardDescStyle);

                    if (isRolling)
                    {
                        Rect wheelRect = new Rect(cardRect.x + 10, cardRect.y + cardRect.height - 46, cardRect.width - 20, 36);
                        GUI.DrawTexture(wheelRect, _darkBgTex);
                        GUI.Label(wheelRect, "<color=#FF66CC>>> JUMELAGE EN COURS...</color>", _wheelStyle);
                    }
                }
                else if (isTwin && showNewName)
                {
                    // The replaced name is struck through above the new challenge, and the
                    // partner's name is always shown in the wheel strip.
                    GUI.Label(new Rect(cardRect.x + 10, cardRect.y + 28, cardRect.width - 20, 20), $"<s><color=#888888>{ch.ReplacedChallengeName}</color></s> <color=#FF66CC>→ REMPLACÉ !</color>", _badgeStyle);
                    GUI.Label(new Rect(cardRect.x + 10, cardRect.y + 46, cardRect.width - 20, 34), $"<color=#FF77DD>{ch.Name}</color>", _cardTitleStyle);
                    GUI.Label(new Rect(cardRect.x + 12, cardRect.y + 82, cardRect.width - 24, 102), ch.Description, _cardDescStyle);
                    
                    Rect wheelRect = new Rect(cardRect.x + 10, cardRect.y + cardRect.height - 46, cardRect.width - 20, 36);
                    GUI.DrawTexture(wheelRect, _darkBgTex);
                    GUI.Label(wheelRect, $"<color=#00FFCC>>> Jumelé(e) avec : {ch.TargetPlayerName}</color>", _wheelStyle);
                }
                else
                {
                    GUI.Label(new Rect(cardRect.x + 10, cardRect.y + 32, cardRect.width - 20, 36), $"<color=#{hexCat}>{ch.Name}</color>", _cardTitleStyle);
                    Rect innerRect = new Rect(cardRect.x + 12, cardRect.y + 70, cardRect.width - 24, 110);
                    string descText = ch.Description;
                    if (ch.IsBonusOfSacrificiel)
                    {
                        descText += "\n<color=#FF7777>(Lié à Sacrificiel : annulé si la cible meurt)</color>";
                    }
                    GUI.Label(innerRect, descText, _cardDescStyle);

                    // The wheel strip appears only when a target is required and a name is known,
                    // the same condition behind _hasAnyTargetWheel.
                    if (ch.RequiresTargetPlayer && !string.IsNullOrEmpty(ch.TargetPlayerName))
                    {
                        float wheelReveal = stopTime + WHEEL_TARGET_DURATION;
                        // The wheel stops WHEEL_TARGET_DURATION after the card stops, while
                        // reciprocal twins skip spinning and show their target at once.
                        bool wheelRevealed = ch.IsReciprocalTwin || _animTime >= wheelReveal;
                        Rect wheelRect = new Rect(cardRect.x + 10, cardRect.y + cardRect.height - 46, cardRect.width - 20, 36);
                        GUI.DrawTexture(wheelRect, _darkBgTex);

                        if (!wheelRevealed)
                        {
                            // Player names cycle 15 per second, offset by the card index.
                            int wheelNameIndex = Mathf.FloorToInt(_animTime * 15f + i) % _playerNamesPool.Count;
                            string rollingPlayer = _playerNamesPool[wheelNameIndex];
                            // Only this challenge id is worded as a twin wheel; every other target
                            // wheel is labelled as a target.
                            string label = ch.ChallengeId == "gen_jumeau_a_vie" ? "Roue Jumeau" : "Roue Cible";
                            GUI.Label(wheelRect, $"<color=#FFCC00>>> {label} : {rollingPlayer}...</color>", _wheelStyle);
                        }
                        else
                        {
                            string label = ch.ChallengeId == "gen_jumeau_a_vie" ? "Jumelé(e) avec" : "Cible désignée";
                            GUI.Label(wheelRect, $"<color=#00FF99>>> {label} : {ch.TargetPlayerName}</color>", _wheelStyle);
                        }
                    }
                }
            }

            // Restores the caller's tint so the fade does not leak into other IMGUI drawing.
            GUI.color = oldColor;
        }

        /// <summary>
        /// Any category not listed falls back to white, just as GetCategoryLabel falls back to a
        /// generic label.
        /// </summary>
        public static Color GetCategoryColor(ChallengeCategory cat)
        {
            switch (cat)
            {
                case ChallengeCategory.Main: return new Color(1f, 0.32f, 0.32f);
                case ChallengeCategory.General: return new Color(1f, 0.65f, 0.2f);
                case ChallengeCategory.Food: return new Color(0.35f, 0.9f, 0.45f);
                case ChallengeCategory.RP: return new Color(0.75f, 0.45f, 1f);
                default: return Color.white;
            }
        }

        public static string GetCategoryLabel(ChallengeCategory cat)
        {
            switch (cat)
            {
                case ChallengeCategory.Main: return "PRINCIPAL";
                case ChallengeCategory.General: return "GÉNÉRAL";
                case ChallengeCategory.Food: return "ALIMENTAIRE";
                case ChallengeCategory.RP: return "R.P.";
                default: return "DÉFI";
            }
        }

        /// <summary>
        /// Draws four strips of the given thickness inside the rect's edges, keeping the current
        /// alpha so the border fades with the cards.
        /// </summary>
        private void DrawBorder(Rect r, Color c, float thickness)
        {
            Color old = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, old.a);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - thickness, r.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, thickness, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - thickness, r.y, thickness, r.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Fills a w × h texture with one colour. Apply uploads the pixels, and without it
        /// SetPixels has no visible effect.
        /// </summary>
        private static Texture2D MakeTex(int w, int h, Color col)
        {
            Color[] pix = new Color[w * h];
            for (int i = 0; i < pix.Length; i++) pix[i] = col;
            Texture2D tex = new Texture2D(w, h);
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }
    }
}
