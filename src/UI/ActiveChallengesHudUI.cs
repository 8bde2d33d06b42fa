/*
 * Draws an IMGUI overlay from ActiveChallengeTracker state, and only while a local character
 * exists outside the airport during an active run. Alert banners come first: a pickpocket prompt
 * and a Yamakasi countdown near the top, and centered item, cursed item, poison and proximity
 * warnings stacked upward from the bottom. Last comes a right-hand panel that lists the local
 * player's challenges and, if the config allows, teammates' challenges. The panel measures every
 * entry before drawing, so its background fits the text. F7 and ShowHud affect only the panel,
 * never the banners.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using PeakChallengeMod.Managers;

namespace PeakChallengeMod.UI
{
    public class ActiveChallengesHudUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so if several components exist, the last one to wake is the one exposed.
        /// </summary>
        public static ActiveChallengesHudUI Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Only forces the panel visible. The banners above the panel check don't read this flag.
        /// </summary>
        public void ShowHud()
        {
            _hudVisible = true;
        }

        private bool _hudVisible = true;

        private GUIStyle _boxTitleStyle;
        private GUIStyle _itemStyle;
        private GUIStyle _alertStyle;
        private Texture2D _hudBgTex;

        /// <summary>
        /// The null check on Keyboard.current covers sessions with no keyboard device; F7 flips the
        /// panel's visibility on each press.
        /// </summary>
        private void Update()
        {
            // Toggle visibility of active challenges HUD with F7
            if (Keyboard.current != null && Keyboard.current.f7Key.wasPressedThisFrame)
            {
                _hudVisible = !_hudVisible;
            }
        }

        /// <summary>
        /// Builds the texture and styles lazily because GUI.skin can only be used inside OnGUI,
        /// which is the only caller.
        /// </summary>
        private void EnsureStyles()
        {
            // A 2x2 texture filled with one semi-transparent dark color, stretched by DrawTexture
            // into every box background.
            if (_hudBgTex == null)
            {
                Color[] pixels = new Color[4];
                for (int i = 0; i < 4; i++) pixels[i] = new Color(0.05f, 0.06f, 0.09f, 0.78f);
                _hudBgTex = new Texture2D(2, 2);
                _hudBgTex.SetPixels(pixels);
                _hudBgTex.Apply();
            }

            // The three styles are always created together, so checking only the title style is
            // enough.
            if (_boxTitleStyle == null)
            {
                _boxTitleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 21,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
                _boxTitleStyle.normal.textColor = Color.white;

                _itemStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    richText = true,
                    wordWrap = true
                };
                _itemStyle.normal.textColor = new Color(0.92f, 0.92f, 0.92f, 1f);

                _alertStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 24,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
                _alertStyle.normal.textColor = Color.white;
            }
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame (layout and repaint), so every list and
        /// height below is rebuilt on each call.
        /// </summary>
        private void OnGUI()
        {
            var localChar = Character.localCharacter;
            if (localChar == null || localChar.inAirport || !ActiveChallengeTracker.IsInActiveRun)
            {
                return;
            }

            EnsureStyles();

            // --- Pickpocket Prompt Indicator ---
            if (ActiveChallengeTracker.ShowPickpocketIndicator)
            {
                DrawPickpocketIndicator(localChar);
            }

            // --- Yamakasi Countdown & Alert ---
            float yamakasiCountdown = ActiveChallengeTracker.YamakasiRemainingSeconds;
            // The countdown shows only in the range (0, 10] seconds.
            if (yamakasiCountdown > 0f && yamakasiCountdown <= 10f)
            {
                // CeilToInt means 0.3 s displays as 1 and 9.2 s as 10, so the label never reads 0.
                int secondsLeft = Mathf.CeilToInt(yamakasiCountdown);
                // Alpha swings between 0.5 and 1.0, giving the pulsing effect.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 10f);
                Color oldYamakasiColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, pulse);
                Rect yamakasiRect = new Rect((Screen.width - 420f) * 0.5f, 24f, 420f, 52f);
                GUI.DrawTexture(yamakasiRect, _hudBgTex);
                // Red at 3 seconds or fewer, orange above that.
                string countdownHex = secondsLeft <= 3 ? "FF4444" : "FFBB33";
                GUI.Label(yamakasiRect, $"<color=#{countdownHex}>YAMAKASI — Salto dans {secondsLeft}s !</color>", _alertStyle);
                // GUI.color is restored so the pulse alpha doesn't fade later drawing.
                GUI.color = oldYamakasiColor;
            }

            // --- Item Cost Alerts & Malus ---
            float alertY = Screen.height - 150f;
            // Only the largest of the three penalties is shown.
            float maxItemMalus = Mathf.Max(ActiveChallengeTracker.MissingBingBongPenalty, Mathf.Max(ActiveChallengeTracker.MissingBuglePenalty, ActiveChallengeTracker.MissingUltimatePenalty));
            // Penalties at or below 0.01 are treated as none.
            if (maxItemMalus > 0.01f)
            {
                Rect malusRect = new Rect((Screen.width - 720f) * 0.5f, alertY, 720f, 51f);
                GUI.DrawTexture(malusRect, _hudBgTex);
                string missingItemLabel;
                // The label names the largest penalty. Ties go to Bing Bong first, then Bugle.
                if (ActiveChallengeTracker.MissingBingBongPenalty >= ActiveChallengeTracker.MissingBuglePenalty && ActiveChallengeTracker.MissingBingBongPenalty >= ActiveChallengeTracker.MissingUltimatePenalty)
                    missingItemLabel = "BING BONG MANQUANT";
                else if (ActiveChallengeTracker.MissingBuglePenalty >= ActiveChallengeTracker.MissingUltimatePenalty)
                    missingItemLabel = "CLAIRON (BUGLE) MANQUANT";
                else
                    missingItemLabel = "FRISBEE / NOIX DE COCO MANQUANT";
                // For example, a penalty of 0.25 becomes 25 and is shown as "-25%".
                int malusPct = Mathf.RoundToInt(maxItemMalus * 100);
                GUI.Label(malusRect, $"<color=#FF5555>[!] {missingItemLabel} — Malus Vitesse : -{malusPct}%</color>", _alertStyle);
                alertY -= 60f;
            }

            // --- Cursed Item Held Alert ---
            if (ActiveChallengeTracker.IsHoldingCursedItem)
            {
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 9f);
                Color oldCursedColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, pulse);
                float boxW = 680f;
                float cursedX = (Screen.width - boxW) * 0.5f;
                Rect cursedRect = new Rect(cursedX, alertY, boxW, 51f);
                GUI.DrawTexture(cursedRect, _hudBgTex);
                GUI.Label(cursedRect, $"<color=#FF4444>[!] OBJET MAUDIT EN MAIN ({ActiveChallengeTracker.ActiveCursedItemName}) — +{ActiveChallengeTracker.ActiveCursedEffectName} !</color>", _alertStyle);
                GUI.color = oldCursedColor;
                alertY -= 60f;
            }

            // --- Passive Poison Malus Alert ---
            if (ActiveChallengeTracker.IsNearPlaguePlayer)
            {
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 9f);
                Color oldPesteColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, pulse);
                float boxW = 740f;
                float pesteX = (Screen.width - boxW) * 0.5f;
                Rect pesteRect = new Rect(pesteX, alertY, boxW, 51f);
                GUI.DrawTexture(pesteRect, _hudBgTex);
                // Invariant "0.#" keeps a dot decimal and drops a trailing zero: 12.5 stays
                // "12.5", 12.0 becomes "12".
                string dist = ActiveChallengeTracker.ActivePesteDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                GUI.Label(pesteRect, $"<color=#66FF66>[!] PESTE PROCHE (moins de {dist}m) — Vous subissez du Poison !</color>", _alertStyle);
                GUI.color = oldPesteColor;
                alertY -= 60f;
            }

            // --- Dependance Affective Alone Alert ---
            if (ActiveChallengeTracker.IsDependanceAffectiveAlone)
            {
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 9f);
                Color oldDepColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, pulse);
                float boxW = 790f;
                float depX = (Screen.width - boxW) * 0.5f;
                Rect depRect = new Rect(depX, alertY, boxW, 51f);
                GUI.DrawTexture(depRect, _hudBgTex);
                string dist = ActiveChallengeTracker.ActiveDependanceAffectiveDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                GUI.Label(depRect, $"<color=#FF77CC>[!] DÉPENDANCE AFFECTIVE — Rapprochez-vous d'un joueur (moins de {dist}m) !</color>", _alertStyle);
                GUI.color = oldDepColor;
                alertY -= 60f;
            }

            // The panel is skipped when toggled off or when there are no local challenges;
            // teammates are then not listed either. Banners were already drawn above.
            if (!_hudVisible || ActiveChallengeTracker.LocalActiveChallenges.Count == 0)
            {
                return;
            }

            // Hide during the reveal animation.
            if (ChallengeRevealAnimUI.Instance != null && ChallengeRevealAnimUI.Instance.IsPlayingOrDelayed)
            {
                return;
            }

            // The panel is 435 px wide and 20 px from the right edge; contentWidth leaves 15 px of
            // padding on each side.
            float boxWidth = 435f;
            float boxX = Screen.width - boxWidth - 20f;
            float titleY = 24f;
            float contentWidth = boxWidth - 30f;

            string closeHint = ChallengeConfigUI.CanLocalPlayerOpenConfig() ? "(F3: Config | F7: Masquer)" : "(F7: Masquer)";
            GUIContent titleContent = new GUIContent($"<color=#FFDD44>DÉFIS ACTIFS</color> <size=15><color=#AAAAAA>{closeHint}</color></size>");
            // The title is at least 33 px tall, or taller if wrapped text needs it.
            float titleHeight = Mathf.Max(33f, _boxTitleStyle.CalcHeight(titleContent, contentWidth));

            var activeItems = new List<(string text, float height)>();
            // The running height starts at 16 px top padding, plus the title, plus 8 px. Each
            // entry then adds its height plus a 6 px gap.
            float totalContentHeight = 16f + titleHeight + 8f;

            // Helper to build a display entry and its height
            void BuildItem(string badge, Color catColor, string name, string description, bool isCancelled, string targetPlayerName, bool isTwin = false, bool isCompleted = false)
            {
                string hexRgb = ColorUtility.ToHtmlStringRGB(catColor);
                string strikePrefix = isCancelled ? "<s><color=#777777>" : "";
                // A cancelled entry is struck through and greyed with an ANNULÉ tag. Cancelled
                // wins over completed, which gets a VALIDÉ tag instead.
                string strikeSuffix = isCancelled ? "</color></s> <color=#44FF44>(ANNULÉ)</color>" : (isCompleted ? " <color=#44FF44>(VALIDÉ)</color>" : "");

                string itemDisplay = $"{badge} {strikePrefix}<color=#{hexRgb}><b>{name}</b></color>{strikeSuffix}";
                if (!string.IsNullOrEmpty(targetPlayerName))
                {
                    string bondLabel = isTwin ? "Jumeau" : "Cible";
                    itemDisplay += $" — <color=#00FF99>{bondLabel} : {targetPlayerName}</color>";
                }

                // A completed entry replaces its description with a validation message.
                string descDisplay = isCompleted ? "<color=#44FF44><b>Défi validé !</b></color>" : description;
                 itemDisplay += $"\n<size=16><color=#CCCCCC>{descDisplay}</color></size>";
                // Each entry reserves at least 78 px, plus 6 px over the wrapped text height.
                float itemH = Mathf.Max(78f, _itemStyle.CalcHeight(new GUIContent(itemDisplay), contentWidth) + 6f);
                activeItems.Add((itemDisplay, itemH));
                totalContentHeight += (itemH + 6f);
            }

            foreach (var assign in ActiveChallengeTracker.LocalActiveChallenges)
            {
                Color catColor = ChallengeRevealAnimUI.GetCategoryColor(assign.Category);
                string badge = assign.IsTemporary
                    ? "<color=#FFAA44>[TEMP]</color>"
                    : "<color=#66CCFF>[PERM]</color>";
                // The target name is shown only when the challenge requires a target and a name is
                // set.
                string bondTarget = assign.RequiresTargetPlayer && !string.IsNullOrEmpty(assign.TargetPlayerName)
                    ? assign.TargetPlayerName
                    : null;

                string displayDesc = assign.Description;
                string displayName = assign.Name;
                if (assign.ChallengeId == "main_adorateur_scoutmaster" && ActiveChallengeTracker.HasScoutmasterSpeedBoost)
                {
                    displayName += " <color=#44FF88>(+15% Vitesse)</color>";
                }

                // The bond label reads "Jumeau" only for the gen_jumeau_a_vie challenge, "Cible"
                // otherwise.
                BuildItem(badge, catColor, displayName, displayDesc, assign.IsCancelled, bondTarget, assign.ChallengeId == "gen_jumeau_a_vie", isCompleted: assign.IsCompleted);

                // A bonus sub-challenge gets its own entry right after its parent. Name and
                // description come from the assignment first, then the catalog definition, then
                // the id or empty text.
                if (!string.IsNullOrEmpty(assign.BonusSubChallengeId))
                {
                    var subDef = ChallengeCatalog.GetById(assign.BonusSubChallengeId);
                    string subName = string.IsNullOrEmpty(assign.BonusSubChallengeName) ? (subDef?.Name ?? assign.BonusSubChallengeId) : assign.BonusSubChallengeName;
                    string subDesc = string.IsNullOrEmpty(assign.BonusSubChallengeDescription) ? (subDef?.Description ?? "") : assign.BonusSubChallengeDescription;
                    // Uses the catalog category when the definition exists, otherwise the category
                    // stored on the assignment.
                    Color subCatColor = ChallengeRevealAnimUI.GetCategoryColor(subDef != null ? subDef.Category : assign.BonusSubChallengeCategory);
                    string subBadge = "<color=#FF5555>[SACRIFICIEL]</color>";
                    // The sub-entry shares its parent's cancelled state but is never shown
                    // completed or with a target.
                    BuildItem(subBadge, subCatColor, subName, subDesc, assign.IsCancelled, null, false, false);
                }
            }

            // Sub-list for other teammates
            var otherTeammateItems = new List<(string text, float height)>();
            bool showOtherTeammatesHud = ChallengeCatalog.Config.ShowOtherPlayersChallengesInHud;
            // Count must exceed 1 because the local player's own entry is in the dictionary and is
            // skipped below.
            if (showOtherTeammatesHud && ActiveChallengeTracker.AllPlayerAssignments.Count > 1)
            {
                int localActorNum = ActiveChallengeTracker.GetLocalActorNumber();
                foreach (var kvp in ActiveChallengeTracker.AllPlayerAssignments)
                {
                    if (kvp.Key == localActorNum) continue;

                    // Actors with no known name fall back to "Scout #" plus their actor number.
                    string scoutName = ActiveChallengeTracker.PlayerNamesByActor.TryGetValue(kvp.Key, out var name) ? name : $"Scout #{kvp.Key}";
                    var summaryList = new List<string>();
                    foreach (var a in kvp.Value)
                    {
                        string itemSummary = a.Name;
                        // Cursed item and masochiste challenges append their item and effect
                        // details so teammates can see them.
                        if (a.ChallengeId == "gen_objet_maudit" && !string.IsNullOrEmpty(a.CursedItemName))
                        {
                            itemSummary += $" ({a.CursedItemName} → {a.AssignedEffectName})";
                        }
                        else if (a.ChallengeId == "gen_masochiste" && !string.IsNullOrEmpty(a.AssignedEffectName))
                        {
                            itemSummary += $" ({a.AssignedEffectName})";
                        }
                        summaryList.Add(itemSummary);

                        if (!string.IsNullOrEmpty(a.BonusSubChallengeName))
                        {
                            string subItemSummary = a.BonusSubChallengeName;
                            if (a.BonusSubChallengeId == "gen_objet_maudit" && !string.IsNullOrEmpty(a.CursedItemName))
                            {
                                subItemSummary += $" ({a.CursedItemName} → {a.AssignedEffectName})";
                            }
                            else if (a.BonusSubChallengeId == "gen_masochiste" && !string.IsNullOrEmpty(a.AssignedEffectName))
                            {
                                subItemSummary += $" ({a.AssignedEffectName})";
                            }
                            summaryList.Add($"{subItemSummary} (Sacrificiel)");
                        }
                    }
                    string summaryText = string.Join(", ", summaryList);
                    string itemDisplay = $"<color=#AAD4FF><b>{scoutName} :</b></color> <size=16>{summaryText}</size>";
                    // Teammate rows are at least 54 px tall.
                    float itemH = Mathf.Max(54f, _itemStyle.CalcHeight(new GUIContent(itemDisplay), contentWidth) + 4f);
                    otherTeammateItems.Add((itemDisplay, itemH));
                    totalContentHeight += (itemH + 6f);
                }
            }

            // The background is drawn once, 6 px taller than the summed content, before any label
            // so the text sits on top.
            GUI.DrawTexture(new Rect(boxX, titleY, boxWidth, totalContentHeight + 6f), _hudBgTex);
            GUI.Label(new Rect(boxX + 15f, titleY + 10f, contentWidth, titleHeight), titleContent, _boxTitleStyle);

            // The first entry starts titleHeight + 20px below the top of the box, 10px under the title label.
            float cursorY = titleY + 14f + titleHeight + 6f;
            // Entries are drawn in build order, local first then teammates, each advancing by
            // height plus 6 px, matching the total height computed above.
            foreach (var item in activeItems)
            {
                GUI.Label(new Rect(boxX + 15f, cursorY, contentWidth, item.height), item.text, _itemStyle);
                cursorY += item.height + 6f;
            }

            foreach (var item in otherTeammateItems)
            {
                GUI.Label(new Rect(boxX + 15f, cursorY, contentWidth, item.height), item.text, _itemStyle);
                cursorY += item.height + 6f;
            }
        }

        /// <summary>
        /// Draws a pulsing prompt at y=90, then marks the backpack of the nearest living, non-bot
        /// teammate, found by a linear distance scan.
        /// </summary>
        private void DrawPickpocketIndicator(Character localChar)
        {
            // Alpha swings between 0.3 and 1.0.
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 6f);
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, pulse);

            float boxW = 690f;
            float boxX = (Screen.width - boxW) * 0.5f;
            Rect promptRect = new Rect(boxX, 90f, boxW, 54f);
            GUI.DrawTexture(promptRect, _hudBgTex);
            GUI.Label(promptRect, "<color=#FFCC00>[PICKPOCKET ACTIF] Vole un objet dans le sac d'un coéquipier !</color>", _alertStyle);

            if (Camera.main != null && Character.AllCharacters != null)
            {
                Character nearestTeammate = null;
                float minDistance = float.MaxValue;
                foreach (var c in Character.AllCharacters)
                {
                    if (c == null || c == localChar || c.isBot || ActiveChallengeTracker.IsCharacterDeadOrDown(c)) continue;
                    float dist = Vector3.Distance(localChar.Center, c.Center);
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        nearestTeammate = c;
                    }
                }

                if (nearestTeammate != null)
                {
                    // Falls back to half a unit above the character's center when no backpack
                    // transform is available.
                    Vector3 backpackWorldPos = nearestTeammate.refs?.backpackTransform != null
                        ? nearestTeammate.refs.backpackTransform.position
                        : nearestTeammate.Center + Vector3.up * 0.5f;

                    Vector3 screenPos = Camera.main.WorldToScreenPoint(backpackWorldPos);
                    // A positive z means the point is in front of the camera; points behind it
                    // would project to a mirrored position.
                    if (screenPos.z > 0)
                    {
                        float x = screenPos.x - 105f;
                        // The Y axis is flipped because WorldToScreenPoint measures from the
                        // bottom-left while GUI measures from the top-left. The 210x42 marker is
                        // centered horizontally, with its top 36 px above the point.
                        float y = Screen.height - screenPos.y - 36f;
                        Rect markerRect = new Rect(x, y, 210f, 42f);
                        GUI.DrawTexture(markerRect, _hudBgTex);
                        GUI.Label(markerRect, $"<color=#FFDD00>[SAC] ({minDistance:0.0}m)</color>", _alertStyle);
                    }
                }
            }

            // GUI.color is restored on every path, including when no teammate or camera is found.
            GUI.color = oldColor;
        }
    }
}
