/*
 * Draws an in-game IMGUI window, toggled with F3, in which the host or a solo player edits the
 * shared RunChallengeConfig returned by ChallengeCatalog.Config and triggers challenge draws over
 * the network. Update decides whether the window may be shown and toggles it. Open and Close take
 * over the cursor and give it back. OnGUI scales the window and hands each pass to
 * DrawConfigWindow. That method shows either the challenge list for the selected category tab or,
 * while one of two editing flags is set, one of the two blacklist editors. Most edits write
 * straight into the config object, call ChallengeCatalog.SaveConfig, and some also push the new
 * value to ActiveChallengeTracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using PeakChallengeMod.Models;
using PeakChallengeMod.Managers;

namespace PeakChallengeMod.UI
{
    /// <summary>
    /// A MonoBehaviour whose state lives in private fields that persist between OnGUI passes. These
    /// fields hold the open flag, the selected tab, dropdown and editor flags, search text and
    /// scroll positions, and the cursor state saved when the window opened. The challenge settings
    /// themselves are not copied here; every pass reads them again from ChallengeCatalog.Config.
    /// </summary>
    public class ChallengeConfigUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points to this component. If
        /// several instances exist, the one that ran Awake last is the one exposed here.
        /// </summary>
        public static ChallengeConfigUI? Instance { get; private set; }

        /// <summary>
        /// Only Open and Close change this flag. OnGUI draws nothing while it is false, and Update
        /// reads it to decide whether F3 opens or closes the window.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Scroll offset of the challenge list. It is kept across passes and tabs, so switching
        /// tabs does not reset it.
        /// </summary>
        private Vector2 _scrollPos = Vector2.zero;
        /// <summary>
        /// The category whose challenges are listed. It also decides which category the two
        /// single-draw buttons use, and whether the custom R.P. form is shown below the list.
        /// </summary>
        private ChallengeCategory _selectedTab = ChallengeCategory.Main;

        /// <summary>
        /// Draft values for the custom R.P. challenge form. Only the title and the rule are cleared
        /// after a successful add; duration, uniqueness and the target toggle keep their last value
        /// for the next entry.
        /// </summary>
        private string _newRpName = "";
        private string _newRpDesc = "";
        private ChallengeDurationMode _newRpDuration = ChallengeDurationMode.Temporary;
        private bool _newRpUnique = true;
        private bool _newRpRequiresTarget = false;
        /// <summary>
        /// Text shown under the action buttons. It holds either the result of a wheel spin or the
        /// airport warning, and it stays visible until it is overwritten.
        /// </summary>
        private string _wheelResultText = "";
        /// <summary>
        /// Time.time at which the wheel animation stops. While the current time is below it, the
        /// label cycles through player names instead of showing _wheelResultText.
        /// </summary>
        private float _wheelSpinEndTime = 0f;
        /// <summary>
        /// Id of the single challenge row whose category chooser is open, or null when none is
        /// open. Because only one id is stored, opening a chooser on one row closes it on any other
        /// row.
        /// </summary>
        private string? _openCategoryDropdownId;
        /// <summary>
        /// Whether the effect grid under the Masochiste row is expanded. Unlike the category
        /// chooser, this flag is not reset when the tab changes.
        /// </summary>
        private bool _openMasochisteEffectDropdown;
        /// <summary>
        /// Built lazily inside OnGUI, because GUI.skin can only be read during a GUI pass. Every
        /// row that shows a centred value label shares it.
        /// </summary>
        private GUIStyle? _centeredRichLabelStyle;

        // Blacklist edit state (objets maudits + objets volables pickpocket)
        private bool _isEditingCursedBlacklist;
        /// <summary>
        /// While this flag or _isEditingCursedBlacklist is true, DrawConfigWindow shows that editor
        /// in place of the challenge list. The cursed flag is checked first. Each editor's back
        /// button clears its own flag.
        /// </summary>
        private bool _isEditingPickpocketBlacklist;
        /// <summary>
        /// Search text and manual-entry draft for the cursed item editor. The search text is
        /// trimmed and matched without regard to case against both the display name and the id.
        /// </summary>
        private string _cursedItemSearchFilter = "";
        private string _customBlacklistItemInput = "";
        private Vector2 _cursedItemScrollPos = Vector2.zero;
        private string _pickpocketItemSearchFilter = "";
        private string _customPickpocketBlacklistInput = "";
        private Vector2 _pickpocketItemScrollPos = Vector2.zero;

        /// <summary>
        /// Upper bound on the GUI scale factor. On large screens the window is drawn at most twice
        /// its base size.
        /// </summary>
        private const float UI_SCALE = 2f;
        /// <summary>
        /// Position and size in unscaled GUI units. The 880 by 700 size is the same base that OnGUI
        /// divides the screen by when it picks a scale. GUI.Window returns the dragged rect each
        /// pass and it is stored back here.
        /// </summary>
        private Rect _windowRect = new Rect(30f, 15f, 880f, 700f);
        /// <summary>
        /// True between AcquireCursor and ReleaseCursor. It guards against saving the cursor state
        /// twice and against restoring a state that was never saved.
        /// </summary>
        private bool _cursorAcquired;
        /// <summary>
        /// Cursor lock mode and visibility captured when the window first takes the cursor.
        /// ReleaseCursor restores them on close.
        /// </summary>
        private CursorLockMode _previousCursorLock = CursorLockMode.Locked;
        private bool _previousCursorVisible;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Closing on disable gives the cursor back even if the component is switched off while the
        /// window is open. Close does nothing when the window is already shut.
        /// </summary>
        private void OnDisable()
        {
            Close();
        }

        private void OnDestroy()
        {
            // Closing first restores the cursor before the static reference is dropped.
            Close();
            // The instance check keeps a newer instance's reference intact when an older one is
            // destroyed.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Hébergeur (ou solo) uniquement. Retourne vrai en solo (pas de salle PUN).
        /// </summary>
        public static bool CanLocalPlayerOpenConfig()
        {
            // Update calls this every frame. A player who stops being master client while the
            // window is open therefore sees it close on the next frame.
            return !Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient;
        }

        /// <summary>
        /// Returns early when the window is already open, so a second call neither sets the flag
        /// again nor re-saves the cursor state.
        /// </summary>
        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            AcquireCursor();
        }

        /// <summary>
        /// Does nothing when the window is already closed. OnDisable and OnDestroy can therefore
        /// call it without checking.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;

            IsOpen = false;
            ReleaseCursor();
        }

        private void AcquireCursor()
        {
            // The previous state is captured only the first time. A repeated acquire would
            // otherwise record the unlocked, visible cursor set below as the state to restore.
            if (!_cursorAcquired)
            {
                _previousCursorLock = Cursor.lockState;
                _previousCursorVisible = Cursor.visible;
                _cursorAcquired = true;
            }

            // Unlocking and showing the cursor lets the player click the window's buttons.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void ReleaseCursor()
        {
            // The acquired flag is cleared before the early return below. This means the saved
            // state is discarded even when it is not applied.
            if (!_cursorAcquired) return;

            _cursorAcquired = false;
            // While GUIManager reports that a window is showing the cursor, the cursor is left
            // unlocked and visible instead of being set back to the saved state.
            if (GUIManager.instance != null && GUIManager.instance.windowShowingCursor)
                return;

            Cursor.lockState = _previousCursorLock;
            Cursor.visible = _previousCursorVisible;
        }

        private void Update()
        {
            // The permission check runs before the F3 check. Outside permission the window is
            // forced closed and F3 is ignored. Keyboard.current is null when no keyboard is
            // present, in which case nothing toggles.
            if (!CanLocalPlayerOpenConfig())
            {
                if (IsOpen) Close();
                return;
            }

            // Ouvrir/Fermer l'UI avec la touche F3
            if (Keyboard.current != null && Keyboard.current.f3Key.wasPressedThisFrame)
            {
                // One F3 press flips the open state: it closes the window when it is open and
                // opens it otherwise.
                if (IsOpen) Close();
                else Open();
            }
        }

        private void OnGUI()
        {
            // IMGUI calls OnGUI several times per frame, and every call returns here while the
            // window is closed.
            if (!IsOpen) return;

            // The current matrix is saved so that it can be put back after the window is drawn.
            // Otherwise the scale would leak into other OnGUI code.
            Matrix4x4 previousMatrix = GUI.matrix;
            // A 20-unit margin is kept around the screen.
            float targetW = Screen.width - 20f;
            float targetH = Screen.height - 20f;
            float scaleX = targetW / 880f;
            float scaleY = targetH / 700f;
            // The scale is the smallest of the cap and the two ratios, so the whole window fits.
            // At 1920x1080 the ratios are 1900/880 = 2.16 and 1060/700 = 1.51, giving 1.51. At
            // 3840x2160 the cap of 2 wins.
            float finalScale = Mathf.Min(UI_SCALE, scaleX, scaleY);

            // Screens smaller than the base size are not shrunk. At 1280x720 the height ratio is
            // 700/700 = 1.0; anything lower is raised to 1, and the window may then extend past
            // the screen edge.
            if (finalScale < 1f) finalScale = 1f;

            // Uniform scale in X and Y with Z left at 1. The window rect, including its position,
            // is multiplied by this factor on screen.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(finalScale, finalScale, 1f));

            GUI.backgroundColor = new Color(0.12f, 0.13f, 0.18f, 0.98f);
            // The fixed id lets GUI.Window match this window from one pass to the next. The rect
            // it returns carries any drag that happened this pass.
            _windowRect = GUI.Window(94821, _windowRect, DrawConfigWindow, "PEAK — CONFIGURATION DES DÉFIS & MALUS (F3 pour fermer)");

            GUI.matrix = previousMatrix;
        }

        private void DrawConfigWindow(int windowID)
        {
            // The live config object is read every pass. Edits below change it in place, and the
            // next pass shows them at once.
            RunChallengeConfig cfg = ChallengeCatalog.Config;

            // The blacklist editors replace the whole window content. Each still needs its own
            // DragWindow call before returning, or the window could not be moved while an editor
            // is shown.
            if (_isEditingCursedBlacklist)
            {
                DrawCursedItemBlacklistEditor(cfg);
                // The drag area is the top 24 units, the title bar, across any width. It is placed
                // after the controls so that it does not take clicks meant for them.
                GUI.DragWindow(new Rect(0, 0, 10000, 24));
                return;
            }
            if (_isEditingPickpocketBlacklist)
            {
                DrawPickpocketBlacklistEditor(cfg);
                GUI.DragWindow(new Rect(0, 0, 10000, 24));
                return;
            }

            GUILayout.Space(6);
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>PARAMÈTRES GÉNÉRAUX DE LA RUN</b>");
            GUILayout.Space(20);
            // The button label shows the current draw mode, and one click flips it. The mode also
            // decides which quota controls appear below and how tall the list is.
            if (GUILayout.Button(cfg.DrawByCategory
                    ? "Mode de Tirage : <b>PAR CATÉGORIE (4 Catégories)</b>"
                    : "Mode de Tirage : <b>GLOBAL (Toutes catégories)</b>",
                    GUILayout.Width(330), GUILayout.Height(24)))
            {
                cfg.DrawByCategory = !cfg.DrawByCategory;
                ChallengeCatalog.SaveConfig();
            }
            GUILayout.FlexibleSpace();
            // GUILayout.Toggle returns the new state. Comparing it with the stored value means
            // SaveConfig runs only on the pass where the box is clicked, not on every redraw.
            bool showOtherHud = GUILayout.Toggle(cfg.ShowOtherPlayersChallengesInHud, " Voir les défis des alliés dans le HUD");
            if (showOtherHud != cfg.ShowOtherPlayersChallengesInHud)
            {
                cfg.ShowOtherPlayersChallengesInHud = showOtherHud;
                ChallengeCatalog.SaveConfig();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
            // In global mode there are two overall quotas. In by-category mode
            // DrawCategoryCountRow draws one quota per category for each duration.
            if (!cfg.DrawByCategory)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"Défis PERMANENTS par joueur : <b>{cfg.PermanentChallengesPerPlayer}</b>", GUILayout.Width(250));
                if (GUILayout.Button("-", GUILayout.Width(32)))
                {
                    // The global permanent quota is clamped to 0..10. Pressing minus at 0 keeps 0,
                    // and pressing plus at 10 keeps 10. The temporary quota below uses the same
                    // bounds.
                    cfg.PermanentChallengesPerPlayer = Mathf.Max(0, cfg.PermanentChallengesPerPlayer - 1);
                    ChallengeCatalog.SaveConfig();
                }
                if (GUILayout.Button("+", GUILayout.Width(32)))
                {
                    cfg.PermanentChallengesPerPlayer = Mathf.Min(10, cfg.PermanentChallengesPerPlayer + 1);
                    ChallengeCatalog.SaveConfig();
                }
                GUILayout.Space(40);
                GUILayout.Label($"Défis TEMPORAIRES (Feu de camp) : <b>{cfg.TemporaryChallengesPerPlayer}</b>", GUILayout.Width(270));
                if (GUILayout.Button("-", GUILayout.Width(32)))
                {
                    cfg.TemporaryChallengesPerPlayer = Mathf.Max(0, cfg.TemporaryChallengesPerPlayer - 1);
                    ChallengeCatalog.SaveConfig();
                }
                if (GUILayout.Button("+", GUILayout.Width(32)))
                {
                    cfg.TemporaryChallengesPerPlayer = Mathf.Min(10, cfg.TemporaryChallengesPerPlayer + 1);
                    ChallengeCatalog.SaveConfig();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            else
            {
                DrawCategoryCountRow(cfg, isTemporary: false, "PERMANENTS par catégorie :");
                DrawCategoryCountRow(cfg, isTemporary: true, "TEMPORAIRES (Feu) par cat. :");
            }
            GUILayout.EndVertical();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            // The four tabs are in fixed order. DrawTabButton highlights the selected one and
            // switches _selectedTab.
            DrawTabButton(ChallengeCategory.Main, "[1] Défis Principaux");
            DrawTabButton(ChallengeCategory.General, "[2] Défis Généraux");
            DrawTabButton(ChallengeCategory.Food, "[3] Régime Alimentaire");
            DrawTabButton(ChallengeCategory.RP, "[4] Défis R.P.");
            GUILayout.EndHorizontal();

            GUILayout.Space(4);

            // ToList takes a snapshot of the tab's challenges. Changing a challenge's category or
            // removing a custom challenge later in this pass therefore does not alter the list
            // being iterated.
            var filteredDefs = cfg.Challenges.Where(c => c.Category == _selectedTab).ToList();

            GUILayout.BeginHorizontal();
            // Shows the enabled count over the total for the current tab only. For example, 3
            // enabled out of 8 reads 3/8 actifs.
            GUILayout.Label($"<b>Liste : {GetShortCategoryLabel(_selectedTab)} ({filteredDefs.Count(c => c.Enabled)}/{filteredDefs.Count} actifs)</b>");
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Tirer 1 Permanent (" + GetShortCategoryLabel(_selectedTab) + ")", GUILayout.Width(195)))
            {
                // Draws are refused while the local character is in the airport. The warning goes
                // into _wheelResultText and shows in the result line below. If there is no local
                // character, the draw goes ahead.
                if (Character.localCharacter != null && Character.localCharacter.inAirport)
                {
                    _wheelResultText = "[!] Impossible dans l'aéroport (les défis s'activent sur l'île !)";
                }
                else
                {
                    // The second argument is false for the permanent button and true for the
                    // temporary button. Both use the currently selected tab's category.
                    NetworkSyncManager.BroadcastSingleCategoryChallenges(_selectedTab, false);
                }
            }
            if (GUILayout.Button("Tirer 1 Temporaire (" + GetShortCategoryLabel(_selectedTab) + ")", GUILayout.Width(195)))
            {
                if (Character.localCharacter != null && Character.localCharacter.inAirport)
                {
                    _wheelResultText = "[!] Impossible dans l'aéroport (les défis s'activent sur l'île !)";
                }
                else
                {
                    NetworkSyncManager.BroadcastSingleCategoryChallenges(_selectedTab, true);
                }
            }

            // Bulk enable or disable touches only the challenges of the selected tab, then saves
            // once.
            if (GUILayout.Button("Tout activer", GUILayout.Width(105)))
            {
                foreach (var d in filteredDefs) d.Enabled = true;
                ChallengeCatalog.SaveConfig();
            }
            if (GUILayout.Button("Tout désactiver", GUILayout.Width(115)))
            {
                foreach (var d in filteredDefs) d.Enabled = false;
                ChallengeCatalog.SaveConfig();
            }

            GUILayout.EndHorizontal();

            // The list is shorter on the R.P. tab, where the custom challenge form follows it. It
            // is also shorter in by-category mode, which draws two quota rows instead of one.
            float listHeight = _selectedTab == ChallengeCategory.RP
                ? (cfg.DrawByCategory ? 255 : 275)
                : (cfg.DrawByCategory ? 360 : 380);

            _scrollPos = GUILayout.BeginScrollView(_scrollPos, "box", GUILayout.Height(listHeight));
            foreach (var def in filteredDefs)
            {
                GUILayout.BeginVertical("box");

                GUILayout.BeginHorizontal();
                // Each challenge is a boxed block: a control row, optional expanded panels, and
                // then its description. Only a change from the toggle triggers a save.
                bool isEnabled = GUILayout.Toggle(def.Enabled, " <b>" + def.Name + "</b>", GUILayout.Width(195));
                if (isEnabled != def.Enabled)
                {
                    def.Enabled = isEnabled;
                    ChallengeCatalog.SaveConfig();
                }

                // The arrow shows whether this row's chooser is open. Clicking closes it, or opens
                // it and closes any other row's chooser.
                bool isCatOpen = _openCategoryDropdownId == def.Id;
                if (GUILayout.Button("Cat : " + GetShortCategoryLabel(def.Category) + " " + (isCatOpen ? "▲" : "▼"), GUILayout.Width(145)))
                {
                    _openCategoryDropdownId = isCatOpen ? null : def.Id;
                }

                string durLabel = def.DurationMode == ChallengeDurationMode.Permanent ? "Durée : PERMANENT" :
                                  def.DurationMode == ChallengeDurationMode.Temporary ? "Durée : TEMPORAIRE" : "Durée : LES DEUX";
                if (GUILayout.Button(durLabel, GUILayout.Width(160)))
                {
                    // Cycles the duration through the integer values 0, 1 and 2, wrapping 2 back
                    // to 0. The label treats any value other than Permanent or Temporary as LES
                    // DEUX.
                    def.DurationMode = (ChallengeDurationMode)(((int)def.DurationMode + 1) % 3);
                    ChallengeCatalog.SaveConfig();
                }

                // Flips between a challenge given to one player and one that several players can
                // hold.
                string typeLabel = def.IsUnique ? "UNIQUE" : "MULTI-JOUEURS";
                if (GUILayout.Button(typeLabel, GUILayout.Width(130)))
                {
                    def.IsUnique = !def.IsUnique;
                    ChallengeCatalog.SaveConfig();
                }

                // The target toggle appears only for challenges whose IsBaseOrCustomRP is true.
                if (def.IsBaseOrCustomRP)
                {
                    string targetLabel = def.RequiresTargetPlayer ? "Cible : OUI" : "Cible : NON";
                    if (GUILayout.Button(targetLabel, GUILayout.Width(125)))
                    {
                        def.RequiresTargetPlayer = !def.RequiresTargetPlayer;
                        ChallengeCatalog.SaveConfig();
                    }
                }

                // These three challenges get a speed-penalty stepper. All three share one code
                // path, and the Id picks which config field and which ActiveChallengeTracker
                // setter are used.
                if (def.Id == "main_fardeau_sacre" || def.Id == "main_barde" || def.Id == "main_ultimate")
                {
                    if (_centeredRichLabelStyle == null)
                    {
                        _centeredRichLabelStyle = new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            richText = true
                        };
                    }

                    float currentPen = def.Id == "main_fardeau_sacre" ? cfg.FardeauSacreSpeedPenalty :
                                       def.Id == "main_barde" ? cfg.BardeSpeedPenalty : cfg.UltimateSpeedPenalty;

                    // GUI.backgroundColor is global and applies to every later control. It is
                    // saved here and restored after the stepper so that only these buttons are
                    // tinted.
                    Color prevBg = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.88f, 0.42f, 0.32f, 1f);

                    if (GUILayout.Button("-", GUILayout.Width(28)))
                    {
                        // The penalty moves in steps of 0.05, rounded to two decimals, and is
                        // clamped to 0..0.8. For example, 0.35 minus 0.05 may come out as
                        // 0.29999998, but times 100 that rounds to 30, giving 0.30. The new value
                        // goes to the tracker as well as to the config.
                        float newPen = Mathf.Max(0.00f, Mathf.Round((currentPen - 0.05f) * 100f) / 100f);
                        if (def.Id == "main_fardeau_sacre")
                        {
                            cfg.FardeauSacreSpeedPenalty = newPen;
                            ActiveChallengeTracker.SetFardeauSacreSpeedPenalty(newPen);
                        }
                        else if (def.Id == "main_barde")
                        {
                            cfg.BardeSpeedPenalty = newPen;
                            ActiveChallengeTracker.SetBardeSpeedPenalty(newPen);
                        }
                        else
                        {
                            cfg.UltimateSpeedPenalty = newPen;
                            ActiveChallengeTracker.SetUltimateSpeedPenalty(newPen);
                        }
                        ChallengeCatalog.SaveConfig();
                        // The local copy is updated so the label just below shows the new value in
                        // this same pass.
                        currentPen = newPen;
                    }

                    // The fraction is shown as a whole percentage. A penalty of 0.3 is displayed
                    // as -30%.
                    int penPercent = Mathf.RoundToInt(currentPen * 100f);
                    GUILayout.Label($"<b>Malus : -{penPercent}%</b>", _centeredRichLabelStyle, GUILayout.Width(110));

                    if (GUILayout.Button("+", GUILayout.Width(28)))
                    {
                        // Same step and rounding as the minus button, with 0.8 as the upper bound.
                        // For example, 0.75 plus 0.05 gives 0.80, and a further press stays at
                        // 0.80.
                        float newPen = Mathf.Min(0.8f, Mathf.Round((currentPen + 0.05f) * 100f) / 100f);
                        if (def.Id == "main_fardeau_sacre")
                        {
                            cfg.FardeauSacreSpeedPenalty = newPen;
                            ActiveChallengeTracker.SetFardeauSacreSpeedPenalty(newPen);
                        }
                        else if (def.Id == "main_barde")
                        {
                            cfg.BardeSpeedPenalty = newPen;
                            ActiveChallengeTracker.SetBardeSpeedPenalty(newPen);
                        }
                        else
                        {
                            cfg.UltimateSpeedPenalty = newPen;
                            ActiveChallengeTracker.SetUltimateSpeedPenalty(newPen);
                        }
                        ChallengeCatalog.SaveConfig();
                    }

                    GUI.backgroundColor = prevBg;
                }

                if (def.Id == "gen_objet_maudit")
                {
                    // A null blacklist counts as 0 in the label. The editor itself replaces null
                    // lists with empty lists when it opens.
                    int itemCount = cfg.CursedItemBlacklist?.Count ?? 0;
                    int effCount = cfg.CursedEffectBlacklist?.Count ?? 0;

                    Color prevBgColor = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.75f, 0.35f, 0.9f, 1f);

                    if (GUILayout.Button($"Blacklist ({itemCount} obj, {effCount} eff)", GUILayout.Width(185)))
                    {
                        // Setting the flag switches the window to the editor on the next pass. The
                        // item catalog is fetched again with forceRefresh at the same moment, so
                        // the editor starts from an up-to-date list.
                        _isEditingCursedBlacklist = true;
                        CursedItemAndEffectHelper.GetAllCatalogItems(forceRefresh: true);
                    }

                    GUI.backgroundColor = prevBgColor;
                }

                if (def.Id == "gen_pickpocket")
                {
                    int itemCount = cfg.PickpocketItemBlacklist?.Count ?? 0;

                    Color prevBgColor = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.9f, 0.65f, 0.2f, 1f);

                    if (GUILayout.Button($"Blacklist ({itemCount} obj)", GUILayout.Width(185)))
                    {
                        _isEditingPickpocketBlacklist = true;
                        CursedItemAndEffectHelper.GetAllCatalogItems(forceRefresh: true);
                    }

                    GUI.backgroundColor = prevBgColor;
                }

                // The button shows the selected effect's display name and toggles the effect grid
                // drawn below this row's controls.
                if (def.Id == "gen_masochiste")
                {
                    string currentName = CursedItemAndEffectHelper.GetEffectDisplayName(cfg.MasochisteEffect);
                    Color prevBgColor = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.85f, 0.35f, 0.35f, 1f);

                    if (GUILayout.Button("Effet : " + currentName + " " + (_openMasochisteEffectDropdown ? "▲" : "▼"), GUILayout.Width(185)))
                    {
                        _openMasochisteEffectDropdown = !_openMasochisteEffectDropdown;
                    }

                    GUI.backgroundColor = prevBgColor;
                }

                // The Narcoleptique stepper is tinted purple. Its value is a fraction shown as a
                // percentage.
                if (def.Id == "gen_narcoleptique")
                {
                    if (_centeredRichLabelStyle == null)
                    {
                        _centeredRichLabelStyle = new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            richText = true
                        };
                    }

                    Color prevBgNar = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.58f, 0.42f, 0.92f, 1f);

                    if (GUILayout.Button("-", GUILayout.Width(28)))
                    {
                        // The drowsy amount moves in steps of 0.05, rounded to two decimals, and
                        // is clamped to 0.05..1.00. It never reaches 0, so each wave always adds
                        // some drowsiness.
                        float newDrowsy = Mathf.Max(0.05f, Mathf.Round((cfg.NarcoleptiqueDrowsyAmount - 0.05f) * 100f) / 100f);
                        cfg.NarcoleptiqueDrowsyAmount = newDrowsy;
                        ActiveChallengeTracker.SetNarcoleptiqueDrowsyAmount(newDrowsy);
                        ChallengeCatalog.SaveConfig();
                    }

                    int drowsyPercent = Mathf.RoundToInt(cfg.NarcoleptiqueDrowsyAmount * 100f);
                    GUILayout.Label($"<b>Drowsy : {drowsyPercent}%</b>", _centeredRichLabelStyle, GUILayout.Width(110));

                    if (GUILayout.Button("+", GUILayout.Width(28)))
                    {
                        // Same step with an upper bound of 1.00. From 0.95 one press gives 1.00,
                        // and further presses stay there.
                        float newDrowsy = Mathf.Min(1.00f, Mathf.Round((cfg.NarcoleptiqueDrowsyAmount + 0.05f) * 100f) / 100f);
                        cfg.NarcoleptiqueDrowsyAmount = newDrowsy;
                        ActiveChallengeTracker.SetNarcoleptiqueDrowsyAmount(newDrowsy);
                        ChallengeCatalog.SaveConfig();
                    }

                    GUI.backgroundColor = prevBgNar;
                }

                if (def.Id == "gen_peste")
                {
                    if (_centeredRichLabelStyle == null)
                    {
                        _centeredRichLabelStyle = new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            richText = true
                        };
                    }

                    Color prevBgPeste = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.25f, 0.75f, 0.35f, 1f);

                    if (GUILayout.Button("-", GUILayout.Width(28)))
                    {
                        // The distance moves in steps of 0.5 m, rounded to one decimal, and is
                        // clamped to 0.5..15. For example, 3.0 becomes 2.5, and from 0.5 it stays
                        // at 0.5.
                        float newDist = Mathf.Max(0.5f, Mathf.Round((cfg.PesteDistance - 0.5f) * 10f) / 10f);
                        cfg.PesteDistance = newDist;
                        ActiveChallengeTracker.SetPesteDistance(newDist);
                        ChallengeCatalog.SaveConfig();
                    }

                    // The invariant culture makes the decimal separator always a dot. The 0.#
                    // format drops a trailing zero, so 3.0 shows as 3 and 2.5 shows as 2.5.
                    string distStr = cfg.PesteDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                    GUILayout.Label($"<b>Dist : {distStr}m</b>", _centeredRichLabelStyle, GUILayout.Width(95));

                    if (GUILayout.Button("+", GUILayout.Width(28)))
                    {
                        // From 14.5 one press gives 15.0, and 15.0 stays there.
                        float newDist = Mathf.Min(15.0f, Mathf.Round((cfg.PesteDistance + 0.5f) * 10f) / 10f);
                        cfg.PesteDistance = newDist;
                        ActiveChallengeTracker.SetPesteDistance(newDist);
                        ChallengeCatalog.SaveConfig();
                    }

                    GUI.backgroundColor = prevBgPeste;
                }

                if (def.Id == "gen_dependance_affective")
                {
                    if (_centeredRichLabelStyle == null)
                    {
                        _centeredRichLabelStyle = new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            richText = true
                        };
                    }

                    Color prevBgDep = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.9f, 0.4f, 0.72f, 1f);

                    if (GUILayout.Button("-", GUILayout.Width(28)))
                    {
                        // Same half-metre stepper as the Peste one, but with an upper bound of 30
                        // m. It uses its own config field and its own tracker setter.
                        float newDist = Mathf.Max(0.5f, Mathf.Round((cfg.DependanceAffectiveDistance - 0.5f) * 10f) / 10f);
                        cfg.DependanceAffectiveDistance = newDist;
                        ActiveChallengeTracker.SetDependanceAffectiveDistance(newDist);
                        ChallengeCatalog.SaveConfig();
                    }

                    string distStr = cfg.DependanceAffectiveDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                    GUILayout.Label($"<b>Dist : {distStr}m</b>", _centeredRichLabelStyle, GUILayout.Width(95));

                    if (GUILayout.Button("+", GUILayout.Width(28)))
                    {
                        float newDist = Mathf.Min(30.0f, Mathf.Round((cfg.DependanceAffectiveDistance + 0.5f) * 10f) / 10f);
                        cfg.DependanceAffectiveDistance = newDist;
                        ActiveChallengeTracker.SetDependanceAffectiveDistance(newDist);
                        ChallengeCatalog.SaveConfig();
                    }

                    GUI.backgroundColor = prevBgDep;
                }

                // The operands are checked left to right, so the X button is drawn only for custom
                // R.P. challenges. A click removes the challenge through ChallengeCatalog.
                if (def.IsCustomRP && GUILayout.Button("X", GUILayout.Width(32)))
                {
                    ChallengeCatalog.RemoveCustomRPChallenge(def.Id);
                    // The row's horizontal and vertical groups are closed before leaving the loop,
                    // which keeps the layout's Begin and End calls balanced. The rows after this
                    // one are not drawn on this pass.
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                    break;
                }

                GUILayout.EndHorizontal();

                // The effect grid sits inside the Masochiste row's box, under its controls, and
                // only while that row's flag is set.
                if (def.Id == "gen_masochiste" && _openMasochisteEffectDropdown)
                {
                    GUILayout.BeginVertical("box");
                    GUILayout.Label("<b>Choisir l'effet reçu à la place de la Brûlure quand vos blessures sont soignées :</b>");

                    var effects = CursedItemAndEffectHelper.GetMasochisteEffectChoices();
                    int cols = 4;
                    // One extra slot is added after the helper's effects for the random option.
                    // With 6 effects the total is 7: the first row holds indices 0 to 3, and the
                    // second row holds 4, 5 and the random choice at index 6.
                    int total = effects.Count + 1;

                    for (int i = 0; i < total; i += cols)
                    {
                        GUILayout.BeginHorizontal();
                        for (int col = 0; col < cols && i + col < total; col++)
                        {
                            int idx = i + col;
                            // Indices inside the effect list use that effect's id and name. The
                            // single index past the end uses RANDOM_EFFECT_ID.
                            string effId = idx < effects.Count ? effects[idx].Id : CursedItemAndEffectHelper.RANDOM_EFFECT_ID;
                            string effName = idx < effects.Count ? effects[idx].DisplayName : "🎲 Aléatoire (Tiré au sort)";

                            // The stored effect id is compared without regard to case. The chosen
                            // button is tinted green and prefixed with a check mark.
                            bool isSelected = string.Equals(cfg.MasochisteEffect, effId, StringComparison.OrdinalIgnoreCase);
                            Color prevColor = GUI.backgroundColor;
                            if (isSelected) GUI.backgroundColor = new Color(0.25f, 0.75f, 0.40f, 1.0f);

                            if (GUILayout.Button(isSelected ? "✓ " + effName : effName, GUILayout.Width(190)))
                            {
                                cfg.MasochisteEffect = effId;
                                ChallengeCatalog.SaveConfig();
                            }

                            GUI.backgroundColor = prevColor;
                        }
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.EndVertical();
                }

                // The chooser lists every value of ChallengeCategory and highlights the row's
                // current category.
                if (isCatOpen)
                {
                    GUILayout.BeginHorizontal("box");
                    GUILayout.Label("<b>Choisir la catégorie :</b>", GUILayout.Width(145));
                    bool categoryChanged = false;
                    foreach (ChallengeCategory cat in Enum.GetValues(typeof(ChallengeCategory)))
                    {
                        Color prevCatColor = GUI.backgroundColor;
                        if (def.Category == cat) GUI.backgroundColor = new Color(0.28f, 0.55f, 0.90f, 1.0f);

                        if (GUILayout.Button(GetShortCategoryLabel(cat), GUILayout.Width(115)))
                        {
                            // Any click closes the chooser. The category is written and saved only
                            // when it actually changes.
                            _openCategoryDropdownId = null;
                            if (def.Category != cat)
                            {
                                def.Category = cat;
                                ChallengeCatalog.SaveConfig();
                                categoryChanged = true;
                            }
                        }
                        GUI.backgroundColor = prevCatColor;
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    // After a change the challenge belongs to another tab. The row's box is closed
                    // and the loop stops, and the list is rebuilt from the config on the next
                    // pass.
                    if (categoryChanged)
                    {
                        GUILayout.EndVertical();
                        break;
                    }
                }

                // The stored description is used by default. The six challenges with tunable
                // values instead get a text built from the current config, so the description
                // matches the stepper values.
                string displayDesc = def.Description;
                if (def.Id == "gen_peste")
                {
                    string distStr = cfg.PesteDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                    displayDesc = "Inflige du Poison sur la durée aux autres joueurs à moins de " + distStr + "m de vous, et du Poison à chaque fois qu'ils vous touchent.";
                }
                else if (def.Id == "gen_dependance_affective")
                {
                    string distStr = cfg.DependanceAffectiveDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                    displayDesc = "Vous subissez du Poison sur la durée s'il n'y a aucun autre joueur à moins de " + distStr + "m de vous.";
                }
                else if (def.Id == "gen_narcoleptique")
                {
                    int drowsyPercent = Mathf.RoundToInt(cfg.NarcoleptiqueDrowsyAmount * 100f);
                    displayDesc = $"Toutes les 2 à 4 minutes, vous subissez une vague de somnolence (+{drowsyPercent}% Drowsy).";
                }
                else if (def.Id == "main_fardeau_sacre")
                {
                    int penPercent = Mathf.RoundToInt(cfg.FardeauSacreSpeedPenalty * 100f);
                    // A zero penalty switches to the no-penalty wording. At 0.25, for example, the
                    // text reads jusqu'à -25%.
                    string speedLabel = penPercent > 0 ? $"si on n'a pas de Bing Bong, malus de vitesse progressif jusqu'à -{penPercent}%" : "sans malus de vitesse";
                    displayDesc = "Tu dois obligatoirement ramasser Bing Bong (et l'échanger contre le Bing Bong Sacré si disponible) et finir l'ascension avec lui (" + speedLabel + ").";
                }
                else if (def.Id == "main_barde")
                {
                    int penPercent = Mathf.RoundToInt(cfg.BardeSpeedPenalty * 100f);
                    string speedLabel = penPercent > 0 ? $"si on n'a pas de Bugle, malus de vitesse progressif jusqu'à -{penPercent}%" : "sans malus de vitesse";
                    displayDesc = "Tu dois conserver le Bugle (clairon) dans ton inventaire tout au long de la partie (" + speedLabel + ").";
                }
                else if (def.Id == "main_ultimate")
                {
                    int penPercent = Mathf.RoundToInt(cfg.UltimateSpeedPenalty * 100f);
                    string speedLabel = penPercent > 0 ? $"si tu n'en as pas pendant 10s, malus de vitesse progressif jusqu'à -{penPercent}%" : "sans malus de vitesse";
                    displayDesc = "Doit conserver le frisbee, et faire tomber ses camarades à la moindre occasion (variante possible avec les noix de coco ; " + speedLabel + ").";
                }

                // Rich-text tags set a smaller, grey font for the description under the row's
                // controls.
                GUILayout.Label("<size=11><color=#CCCCCC>" + displayDesc + "</color></size>");
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();

            // The custom challenge form is shown only on the R.P. tab.
            if (_selectedTab == ChallengeCategory.RP)
            {
                GUILayout.BeginVertical("box");
                GUILayout.Label("<b>+ AJOUTER UN NOUVEAU DÉFI R.P. PERSONNALISÉ</b>");
                GUILayout.BeginHorizontal();
                GUILayout.Label("Titre :", GUILayout.Width(55));
                _newRpName = GUILayout.TextField(_newRpName, GUILayout.Width(210));
                GUILayout.Space(10);
                GUILayout.Label("Règle :", GUILayout.Width(50));
                _newRpDesc = GUILayout.TextField(_newRpDesc, GUILayout.Width(480));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                string newDurLabel = _newRpDuration == ChallengeDurationMode.Permanent ? "Durée : Permanent" :
                                     _newRpDuration == ChallengeDurationMode.Temporary ? "Durée : Temporaire (Feu)" : "Durée : Les deux";
                if (GUILayout.Button(newDurLabel, GUILayout.Width(175)))
                {
                    _newRpDuration = (ChallengeDurationMode)(((int)_newRpDuration + 1) % 3);
                }
                _newRpUnique = GUILayout.Toggle(_newRpUnique, " Unique (1 joueur)", GUILayout.Width(140));
                _newRpRequiresTarget = GUILayout.Toggle(_newRpRequiresTarget, " Choisir un joueur aléatoirement", GUILayout.Width(240));
                GUILayout.FlexibleSpace();
                // The button is evaluated before the name check, so it is drawn even when the
                // title is blank. A click with a blank or whitespace title does nothing.
                if (GUILayout.Button("+ Ajouter à la liste RP", GUILayout.Width(200)) && !string.IsNullOrWhiteSpace(_newRpName))
                {
                    // A blank rule is replaced with a default text. The duration, uniqueness and
                    // target values come from the form's current state.
                    ChallengeCatalog.AddCustomRPChallenge(
                        _newRpName,
                        string.IsNullOrWhiteSpace(_newRpDesc) ? "Défi RP personnalisé." : _newRpDesc,
                        _newRpDuration,
                        _newRpUnique,
                        _newRpRequiresTarget
                    );
                    // Only the text fields are cleared, so several challenges with the same
                    // settings can be added in a row.
                    _newRpName = "";
                    _newRpDesc = "";
                }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }

            GUILayout.Space(4);
            GUILayout.BeginHorizontal("box");
            // Uses the same airport check as the single-category draws, and shows the same warning
            // in the result line.
            if (GUILayout.Button("Tirer les défis de Run maintenant", GUILayout.Height(28)))
            {
                if (Character.localCharacter != null && Character.localCharacter.inAirport)
                {
                    _wheelResultText = "[!] Impossible dans l'aéroport (les défis s'activent sur l'île !)";
                }
                else
                {
                    NetworkSyncManager.BroadcastRunStartChallenges(true);
                }
            }

            if (GUILayout.Button("Tirer nouveaux défis Temporaires (Feu)", GUILayout.Height(28)))
            {
                // The campfire refresh is broadcast only when a local character exists and is not
                // in the airport. Otherwise nothing happens and no warning is shown.
                if (Character.localCharacter != null && !Character.localCharacter.inAirport)
                {
                    NetworkSyncManager.BroadcastCampfireRefreshChallenges();
                }
            }

            if (GUILayout.Button("Tourner la Roue d'un Joueur", GUILayout.Height(28)))
            {
                // With no active players the click does nothing and the previous result stays.
                var players = ChallengeAssigner.GetActivePlayerList();
                if (players.Count > 0)
                {
                    // The winner is chosen at click time. The animation below only cycles through
                    // names until _wheelSpinEndTime, then reveals this stored result.
                    var chosen = players[UnityEngine.Random.Range(0, players.Count)];
                    _wheelResultText = ">> Joueur tiré : " + chosen.Name;
                    _wheelSpinEndTime = Time.time + 1.2f;
                }
            }

            if (GUILayout.Button("Effacer tous les défis", GUILayout.Height(28)))
            {
                NetworkSyncManager.BroadcastClearAllChallenges();
            }
            GUILayout.EndHorizontal();

            // Nothing is shown until a spin or warning has set the text. After that the line stays
            // visible.
            if (!string.IsNullOrEmpty(_wheelResultText))
            {
                if (Time.time < _wheelSpinEndTime)
                {
                    var players = ChallengeAssigner.GetActivePlayerList();
                    // The list of players is fetched on every pass, and the name changes 16 times
                    // a second. At Time.time 10.1 with 3 players, floor(161.6) = 161 and 161 % 3 =
                    // 2, so the third player's name is shown.
                    string spinningName = players[Mathf.FloorToInt(Time.time * 16.0f) % players.Count].Name;
                    GUILayout.Label("<b><color=#FFCC00>>> La roue tourne : " + spinningName + "...</color></b>");
                }
                else
                {
                    GUILayout.Label("<b><color=#00FF99>" + _wheelResultText + "</color></b>");
                }
            }

            // The drag strip is registered after all controls so that buttons in that area still
            // take their clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        /// <summary>
        /// The selected tab is tinted blue. The previous background colour is restored after the
        /// button so later buttons are not tinted.
        /// </summary>
        private void DrawTabButton(ChallengeCategory cat, string title)
        {
            Color prev = GUI.backgroundColor;
            if (_selectedTab == cat) GUI.backgroundColor = new Color(0.28f, 0.55f, 0.90f, 1.0f);
            if (GUILayout.Button(title, GUILayout.Height(30)))
            {
                _selectedTab = cat;
                // Closing the category chooser on a tab switch avoids leaving a row's chooser open
                // when that row is shown again.
                _openCategoryDropdownId = null;
            }
            GUI.backgroundColor = prev;
        }

        /// <summary>
        /// Une ligne de configuration de quotas (permanents ou temporaires) par catégorie (les 4 catégories).
        /// </summary>
        private void DrawCategoryCountRow(RunChallengeConfig cfg, bool isTemporary, string rowTitle)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>" + rowTitle + "</b>", GUILayout.Width(195));

            foreach (var cat in new[]
                     {
                         ChallengeCategory.Main,
                         ChallengeCategory.General,
                         ChallengeCategory.Food,
                         ChallengeCategory.RP
                     })
            {
                // Reads the quota for each category through the config's getters. The four
                // categories are in fixed order and match the tab order.
                int count = isTemporary ? cfg.GetTemporaryForCategory(cat) : cfg.GetPermanentForCategory(cat);
                GUILayout.Label($"{GetShortCategoryLabel(cat)}: <b>{count}</b>", GUILayout.Width(86));
                if (GUILayout.Button("-", GUILayout.Width(24)))
                {
                    // Each category's quota is clamped to 0..10, like the global quotas. The value
                    // goes through the permanent or temporary setter depending on isTemporary.
                    int newCount = Mathf.Max(0, count - 1);
                    if (isTemporary) cfg.SetTemporaryForCategory(cat, newCount);
                    else cfg.SetPermanentForCategory(cat, newCount);
                    ChallengeCatalog.SaveConfig();
                }
                if (GUILayout.Button("+", GUILayout.Width(24)))
                {
                    int newCount = Mathf.Min(10, count + 1);
                    if (isTemporary) cfg.SetTemporaryForCategory(cat, newCount);
                    else cfg.SetPermanentForCategory(cat, newCount);
                    ChallengeCatalog.SaveConfig();
                }
                GUILayout.Space(12);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Éditeur de blacklist des objets maudits (Objet Maudit) — effets, items, et entrées manuelles.
        /// </summary>
        private void DrawCursedItemBlacklistEditor(RunChallengeConfig cfg)
        {
            // Null lists are replaced with empty lists before anything reads Count or calls Add on
            // them. This replacement is not saved by itself.
            if (cfg.CursedItemBlacklist == null)
                cfg.CursedItemBlacklist = new List<string>();
            if (cfg.CursedEffectBlacklist == null)
                cfg.CursedEffectBlacklist = new List<string>();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal("box");

            // The back button clears only this editor's flag, so the challenge list returns on the
            // next pass.
            Color prevBgBack = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.28f, 0.55f, 0.90f, 1.0f);
            if (GUILayout.Button("← Retour aux défis", GUILayout.Width(175), GUILayout.Height(28)))
            {
                _isEditingCursedBlacklist = false;
            }
            GUI.backgroundColor = prevBgBack;

            GUILayout.Space(16);
            GUILayout.Label("<b>CONFIGURATION « OBJET MAUDIT » — BLACKLIST OBJETS & EFFETS</b>", GUILayout.Height(28));
            GUILayout.FlexibleSpace();

            // The per-second intensity is shown as a percentage. A value of 0.05 reads 5% / sec.
            int intensityPercent = Mathf.RoundToInt(cfg.CursedItemEffectPerSecond * 100f);
            GUILayout.Label($"Intensité en main : <b>{intensityPercent}% / sec</b>", GUILayout.Width(185));
            if (GUILayout.Button("-", GUILayout.Width(28), GUILayout.Height(24)))
            {
                // The intensity moves in steps of 0.01, rounded to two decimals, and is clamped to
                // 0.01..0.50. It cannot reach zero.
                cfg.CursedItemEffectPerSecond = Mathf.Max(0.01f, Mathf.Round((cfg.CursedItemEffectPerSecond - 0.01f) * 100f) / 100f);
                ChallengeCatalog.SaveConfig();
            }
            if (GUILayout.Button("+", GUILayout.Width(28), GUILayout.Height(24)))
            {
                cfg.CursedItemEffectPerSecond = Mathf.Min(0.50f, Mathf.Round((cfg.CursedItemEffectPerSecond + 0.01f) * 100f) / 100f);
                ChallengeCatalog.SaveConfig();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);

            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            // Counts effects whose id matches no blacklist entry, compared without regard to case.
            // With 12 effects and 3 banned, the header reads 9/12.
            int allowedEffectsCount = CursedItemAndEffectHelper.AllEffects.Count(e => !cfg.CursedEffectBlacklist.Any(b => b.Equals(e.Id, StringComparison.OrdinalIgnoreCase)));
            GUILayout.Label($"<b>1. EFFETS ({allowedEffectsCount}/{CursedItemAndEffectHelper.AllEffects.Count} autorisés — Vert = Autorisé, Rouge = Blacklisté)</b>");
            GUILayout.FlexibleSpace();

            // Par défaut builds a new list from the default blacklist, so later toggles change the
            // config's own list and not the default collection.
            if (GUILayout.Button("Par défaut", GUILayout.Width(100))) { cfg.CursedEffectBlacklist = new List<string>(CursedItemAndEffectHelper.DefaultEffectBlacklist); ChallengeCatalog.SaveConfig(); }
            if (GUILayout.Button("Tout autoriser", GUILayout.Width(115))) { cfg.CursedEffectBlacklist.Clear(); ChallengeCatalog.SaveConfig(); }
            // Tout blacklister replaces the list with every effect id from AllEffects.
            if (GUILayout.Button("Tout blacklister", GUILayout.Width(120))) { cfg.CursedEffectBlacklist = CursedItemAndEffectHelper.AllEffects.Select(e => e.Id).ToList(); ChallengeCatalog.SaveConfig(); }
            GUILayout.EndHorizontal();

            // Effects are laid out four to a row. The last row holds whatever remains.
            int colsPerRow = 4;
            var effects = CursedItemAndEffectHelper.AllEffects;
            for (int i = 0; i < effects.Count; i += colsPerRow)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < colsPerRow && i + col < effects.Count; col++)
                {
                    var eff = effects[i + col];
                    // Banned effects are shown in red with a cross, and allowed ones in green with
                    // a check mark.
                    bool isBanned = cfg.CursedEffectBlacklist.Any(b => b.Equals(eff.Id, StringComparison.OrdinalIgnoreCase));
                    Color prevColor = GUI.backgroundColor;
                    GUI.backgroundColor = isBanned ? new Color(0.82f, 0.25f, 0.25f, 1.0f) : new Color(0.22f, 0.72f, 0.36f, 1.0f);

                    if (GUILayout.Button(isBanned ? "✗ " + eff.DisplayName + " (Banni)" : "✓ " + eff.DisplayName, GUILayout.Width(205), GUILayout.Height(25)))
                    {
                        // Unbanning removes every entry that matches the id in any letter case.
                        // Banning adds the id once, because this branch runs only when no match
                        // exists.
                        if (isBanned) cfg.CursedEffectBlacklist.RemoveAll(b => b.Equals(eff.Id, StringComparison.OrdinalIgnoreCase));
                        else cfg.CursedEffectBlacklist.Add(eff.Id);
                        ChallengeCatalog.SaveConfig();
                    }
                    GUI.backgroundColor = prevColor;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            GUILayout.Space(6);

            // The catalog is read without forcing a refresh on each pass. Refreshes happen on
            // entering the editor or through the Rafraîchir button.
            var catalogItems = CursedItemAndEffectHelper.GetAllCatalogItems(forceRefresh: false);
            // With an empty filter the full catalog list is used directly. Otherwise an item is
            // kept when either its display name or its id contains the trimmed search text,
            // ignoring case.
            var filteredItems = string.IsNullOrWhiteSpace(_cursedItemSearchFilter)
                ? catalogItems
                : catalogItems.Where(it => it.DisplayName.IndexOf(_cursedItemSearchFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                                           it.Id.IndexOf(_cursedItemSearchFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // The allowed count comes from IsItemBlacklisted over the whole catalog, not just the
            // filtered items. The banned count is the raw number of entries in the list.
            int allowedItemsCount = catalogItems.Count(it => !CursedItemAndEffectHelper.IsItemBlacklisted(it, cfg.CursedItemBlacklist));

            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label($"<b>2. OBJETS DU JEU ({allowedItemsCount}/{catalogItems.Count} autorisés | {cfg.CursedItemBlacklist.Count} bannis)</b>");
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Par défaut", GUILayout.Width(95))) { cfg.CursedItemBlacklist = new List<string>(CursedItemAndEffectHelper.DefaultItemBlacklist); ChallengeCatalog.SaveConfig(); }
            // The refreshed list replaces the local one for the rest of this pass. The filtered
            // list was already built from the earlier catalog.
            if (GUILayout.Button("Rafraîchir", GUILayout.Width(90))) { catalogItems = CursedItemAndEffectHelper.GetAllCatalogItems(forceRefresh: true); }
            // Unbanning by filter removes entries that match either the id or the display name of
            // each visible item. This also clears entries typed by hand under the display name.
            if (GUILayout.Button("Autoriser (filtre)", GUILayout.Width(120)))
            {
                foreach (var it in filteredItems)
                {
                    cfg.CursedItemBlacklist.RemoveAll(b => b.Equals(it.Id, StringComparison.OrdinalIgnoreCase) || b.Equals(it.DisplayName, StringComparison.OrdinalIgnoreCase));
                }
                ChallengeCatalog.SaveConfig();
            }
            // Only items that IsItemBlacklisted does not already report are added, by id. Running
            // it twice adds nothing the second time.
            if (GUILayout.Button("Blacklister (filtre)", GUILayout.Width(125)))
            {
                foreach (var it in filteredItems)
                {
                    if (!CursedItemAndEffectHelper.IsItemBlacklisted(it, cfg.CursedItemBlacklist))
                        cfg.CursedItemBlacklist.Add(it.Id);
                }
                ChallengeCatalog.SaveConfig();
            }
            if (GUILayout.Button("Tout autoriser", GUILayout.Width(105))) { cfg.CursedItemBlacklist.Clear(); ChallengeCatalog.SaveConfig(); }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Rechercher :", GUILayout.Width(85));
            _cursedItemSearchFilter = GUILayout.TextField(_cursedItemSearchFilter, GUILayout.Width(240));
            if (GUILayout.Button("Effacer", GUILayout.Width(65))) _cursedItemSearchFilter = "";
            GUILayout.Space(20);

            GUILayout.Label("Blacklister un nom manuel :", GUILayout.Width(175));
            _customBlacklistItemInput = GUILayout.TextField(_customBlacklistItemInput, GUILayout.Width(160));
            if (GUILayout.Button("+ Bannir", GUILayout.Width(80)))
            {
                // The typed name is trimmed. It is added only when it is not empty and no existing
                // entry matches it in any letter case. The field is cleared only after a
                // successful add.
                string trimmed = _customBlacklistItemInput?.Trim();
                if (!string.IsNullOrEmpty(trimmed) && !cfg.CursedItemBlacklist.Any(b => b.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    cfg.CursedItemBlacklist.Add(trimmed);
                    ChallengeCatalog.SaveConfig();
                    _customBlacklistItemInput = "";
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            _cursedItemScrollPos = GUILayout.BeginScrollView(_cursedItemScrollPos, "box", GUILayout.Height(400));

            // An empty result covers both a filter with no match and a catalog that has no items
            // yet.
            if (filteredItems.Count == 0)
            {
                GUILayout.Label("<color=#CCCCCC>Aucun objet ne correspond au filtre (ou la base d'objets n'est pas encore chargée).</color>");
            }
            else
            {
                int columns = 3;
                for (int i = 0; i < filteredItems.Count; i += columns)
                {
                    GUILayout.BeginHorizontal();
                    for (int col = 0; col < columns && i + col < filteredItems.Count; col++)
                    {
                        var itemOpt = filteredItems[i + col];
                        bool isBanned = CursedItemAndEffectHelper.IsItemBlacklisted(itemOpt, cfg.CursedItemBlacklist);

                        Color prevColor = GUI.backgroundColor;
                        GUI.backgroundColor = isBanned ? new Color(0.82f, 0.25f, 0.25f, 1.0f) : new Color(0.22f, 0.72f, 0.36f, 1.0f);

                        string btnLabel = itemOpt.DisplayName;
                        // The id is appended in small text only when it differs from the display
                        // name, ignoring case.
                        if (!itemOpt.DisplayName.Equals(itemOpt.Id, StringComparison.OrdinalIgnoreCase))
                            btnLabel += $" <size=10>({itemOpt.Id})</size>";

                        if (GUILayout.Button(isBanned ? "✗ " + btnLabel : "✓ " + btnLabel, GUILayout.Width(265), GUILayout.Height(26)))
                        {
                            // As with effects, unbanning removes entries that match the id or the
                            // display name. Banning adds only the id.
                            if (isBanned)
                                cfg.CursedItemBlacklist.RemoveAll(b => b.Equals(itemOpt.Id, StringComparison.OrdinalIgnoreCase) || b.Equals(itemOpt.DisplayName, StringComparison.OrdinalIgnoreCase));
                            else
                                cfg.CursedItemBlacklist.Add(itemOpt.Id);

                            ChallengeCatalog.SaveConfig();
                        }
                        GUI.backgroundColor = prevColor;
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            }

            // Entries that match no catalog item by id or display name are listed separately,
            // because no grid button exists to remove them. The check uses the current catalog
            // list.
            var manualOnly = cfg.CursedItemBlacklist.Where(b => !string.IsNullOrWhiteSpace(b) && !catalogItems.Any(it => it.Id.Equals(b, StringComparison.OrdinalIgnoreCase) || it.DisplayName.Equals(b, StringComparison.OrdinalIgnoreCase))).ToList();
            if (manualOnly.Count > 0)
            {
                GUILayout.Space(8);
                GUILayout.Label("<b>Entrées manuelles blacklistées (cliquer pour retirer) :</b>");
                GUILayout.BeginHorizontal();
                foreach (var manual in manualOnly)
                {
                    Color prevColor = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.82f, 0.25f, 0.25f, 1.0f);
                    if (GUILayout.Button("✗ " + manual + " [Retirer]", GUILayout.Width(190)))
                    {
                        cfg.CursedItemBlacklist.RemoveAll(b => b.Equals(manual, StringComparison.OrdinalIgnoreCase));
                        ChallengeCatalog.SaveConfig();
                        // Leaving the loop after a removal stops iteration over a list that no
                        // longer matches the config.
                        break;
                    }
                    GUI.backgroundColor = prevColor;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Éditeur de blacklist des objets volables — défi « Pickpocket » (vol d'objet dans l'inventaire d'un joueur).
        /// </summary>
        private void DrawPickpocketBlacklistEditor(RunChallengeConfig cfg)
        {
            // Same structure as the cursed item editor, without an effects section or an intensity
            // setting.
            if (cfg.PickpocketItemBlacklist == null) cfg.PickpocketItemBlacklist = new List<string>();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal("box");

            Color prevBgBack = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.28f, 0.55f, 0.90f, 1.0f);
            if (GUILayout.Button("← Retour aux défis", GUILayout.Width(175), GUILayout.Height(28)))
            {
                _isEditingPickpocketBlacklist = false;
            }
            GUI.backgroundColor = prevBgBack;

            GUILayout.Space(16);
            GUILayout.Label("<b>CONFIGURATION « PICKPOCKET » — BLACKLIST OBJETS (NE PAS VOLER)</b>", GUILayout.Height(28));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(6);

            // Filtering and counting work the same way as in the cursed editor, applied to the
            // pickpocket list.
            var catalogItems = CursedItemAndEffectHelper.GetAllCatalogItems(forceRefresh: false);
            var filteredItems = string.IsNullOrWhiteSpace(_pickpocketItemSearchFilter)
                ? catalogItems
                : catalogItems.Where(it => it.DisplayName.IndexOf(_pickpocketItemSearchFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                                           it.Id.IndexOf(_pickpocketItemSearchFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            int allowedItemsCount = catalogItems.Count(it => !CursedItemAndEffectHelper.IsItemBlacklisted(it, cfg.PickpocketItemBlacklist));

            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label($"<b>OBJETS DU JEU ({allowedItemsCount}/{catalogItems.Count} volables | {cfg.PickpocketItemBlacklist.Count} protégés)</b>");
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Par défaut", GUILayout.Width(95)))
            {
                cfg.PickpocketItemBlacklist = new List<string>(CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist);
                // Every change to the pickpocket list passes it to
                // ActiveChallengeTracker.SetPickpocketItemBlacklist before SaveConfig. The cursed
                // editor only saves.
                ActiveChallengeTracker.SetPickpocketItemBlacklist(cfg.PickpocketItemBlacklist);
                ChallengeCatalog.SaveConfig();
            }
            if (GUILayout.Button("Rafraîchir", GUILayout.Width(90))) { catalogItems = CursedItemAndEffectHelper.GetAllCatalogItems(forceRefresh: true); }
            if (GUILayout.Button("Autoriser (filtre)", GUILayout.Width(120)))
            {
                foreach (var it in filteredItems)
                {
                    cfg.PickpocketItemBlacklist.RemoveAll(b => b.Equals(it.Id, StringComparison.OrdinalIgnoreCase) || b.Equals(it.DisplayName, StringComparison.OrdinalIgnoreCase));
                }
                ActiveChallengeTracker.SetPickpocketItemBlacklist(cfg.PickpocketItemBlacklist);
                ChallengeCatalog.SaveConfig();
            }
            // Adds only items that IsItemBlacklisted does not already report, by id, then pushes
            // the whole list to the tracker once.
            if (GUILayout.Button("Blacklister (filtre)", GUILayout.Width(125)))
            {
                foreach (var it in filteredItems)
                {
                    if (!CursedItemAndEffectHelper.IsItemBlacklisted(it, cfg.PickpocketItemBlacklist))
                        cfg.PickpocketItemBlacklist.Add(it.Id);
                }
                ActiveChallengeTracker.SetPickpocketItemBlacklist(cfg.PickpocketItemBlacklist);
                ChallengeCatalog.SaveConfig();
            }
            if (GUILayout.Button("Tout autoriser", GUILayout.Width(105))) { cfg.PickpocketItemBlacklist.Clear(); ActiveChallengeTracker.SetPickpocketItemBlacklist(cfg.PickpocketItemBlacklist); ChallengeCatalog.SaveConfig(); }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Rechercher :", GUILayout.Width(85));
            _pickpocketItemSearchFilter = GUILayout.TextField(_pickpocketItemSearchFilter, GUILayout.Width(240));
            if (GUILayout.Button("Effacer", GUILayout.Width(65))) _pickpocketItemSearchFilter = "";
            GUILayout.Space(20);

            GUILayout.Label("Blacklister un nom manuel :", GUILayout.Width(175));
            _customPickpocketBlacklistInput = GUILayout.TextField(_customPickpocketBlacklistInput, GUILayout.Width(160));
            if (GUILayout.Button("+ Bannir", GUILayout.Width(80)))
            {
                // The manual entry is trimmed, must be non-empty, and must not already be present
                // in any letter case. The tracker is updated before the save.
                string trimmed = _customPickpocketBlacklistInput?.Trim();
                if (!string.IsNullOrEmpty(trimmed) && !cfg.PickpocketItemBlacklist.Any(b => b.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    cfg.PickpocketItemBlacklist.Add(trimmed);
                    ActiveChallengeTracker.SetPickpocketItemBlacklist(cfg.PickpocketItemBlacklist);
                    ChallengeCatalog.SaveConfig();
                    _customPickpocketBlacklistInput = "";
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            // The scroll area is taller here than in the cursed editor, which also shows the
            // effect grid above.
            _pickpocketItemScrollPos = GUILayout.BeginScrollView(_pickpocketItemScrollPos, "box", GUILayout.Height(520));

            if (filteredItems.Count == 0)
            {
                GUILayout.Label("<color=#CCCCCC>Aucun objet ne correspond au filtre (ou la base d'objets n'est pas encore chargée).</color>");
            }
            else
            {
                int columns = 3;
                for (int i = 0; i < filteredItems.Count; i += columns)
                {
                    GUILayout.BeginHorizontal();
                    for (int col = 0; col < columns && i + col < filteredItems.Count; col++)
                    {
                        var itemOpt = filteredItems[i + col];
                        bool isBanned = CursedItemAndEffectHelper.IsItemBlacklisted(itemOpt, cfg.PickpocketItemBlacklist);

                        Color prevColor = GUI.backgroundColor;
                        GUI.backgroundColor = isBanned ? new Color(0.82f, 0.25f, 0.25f, 1.0f) : new Color(0.22f, 0.72f, 0.36f, 1.0f);

                        string btnLabel = itemOpt.DisplayName;
                        if (!itemOpt.DisplayName.Equals(itemOpt.Id, StringComparison.OrdinalIgnoreCase))
                            btnLabel += $" <size=10>({itemOpt.Id})</size>";

                        if (GUILayout.Button(isBanned ? "✗ " + btnLabel : "✓ " + btnLabel, GUILayout.Width(265), GUILayout.Height(26)))
                        {
                            if (isBanned)
                                cfg.PickpocketItemBlacklist.RemoveAll(b => b.Equals(itemOpt.Id, StringComparison.OrdinalIgnoreCase) || b.Equals(itemOpt.DisplayName, StringComparison.OrdinalIgnoreCase));
                            else
                                cfg.PickpocketItemBlacklist.Add(itemOpt.Id);

                            // A single item toggle also updates the tracker, so the running
                            // challenge uses the new list as well as the saved config.
                            ActiveChallengeTracker.SetPickpocketItemBlacklist(cfg.PickpocketItemBlacklist);
                            ChallengeCatalog.SaveConfig();
                        }
                        GUI.backgroundColor = prevColor;
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            }

            // Entries that match no catalog item by id or display name get their own remove
            // buttons below the grid.
            var manualOnly = cfg.PickpocketItemBlacklist.Where(b => !string.IsNullOrWhiteSpace(b) && !catalogItems.Any(it => it.Id.Equals(b, StringComparison.OrdinalIgnoreCase) || it.DisplayName.Equals(b, StringComparison.OrdinalIgnoreCase))).ToList();
            if (manualOnly.Count > 0)
            {
                GUILayout.Space(8);
                GUILayout.Label("<b>Entrées manuelles blacklistées (cliquer pour retirer) :</b>");
                GUILayout.BeginHorizontal();
                foreach (var manual in manualOnly)
                {
                    Color prevColor = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.82f, 0.25f, 0.25f, 1.0f);
                    if (GUILayout.Button("✗ " + manual + " [Retirer]", GUILayout.Width(190)))
                    {
                        cfg.PickpocketItemBlacklist.RemoveAll(b => b.Equals(manual, StringComparison.OrdinalIgnoreCase));
                        ActiveChallengeTracker.SetPickpocketItemBlacklist(cfg.PickpocketItemBlacklist);
                        ChallengeCatalog.SaveConfig();
                        // Iteration stops after a removal, since the snapshot list no longer
                        // matches the config.
                        break;
                    }
                    GUI.backgroundColor = prevColor;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Used for tab headers, draw buttons and quota rows. A value outside the four handled
        /// categories falls back to its enum name.
        /// </summary>
        private static string GetShortCategoryLabel(ChallengeCategory cat)
        {
            return cat switch
            {
                ChallengeCategory.Main => "Principal",
                ChallengeCategory.General => "Général",
                ChallengeCategory.Food => "Alimentaire",
                ChallengeCategory.RP => "R.P.",
                _ => cat.ToString()
            };
        }
    }
}
