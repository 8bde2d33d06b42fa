// The example host: plays the mod loader's part (loads the plug-in) and the game's part (a small
// scene of the stand-in game's types), and runs one command a line through the game's own members.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;
using PeakChallengeMod;
using Object = UnityEngine.Object;

namespace PeakChallengeHost
{
    /// <summary>
    /// Owns one scene (the local scout, named other players, the item database, and the campfire,
    /// rope and frog tongue that commands act on) and turns text commands into direct calls on
    /// them. Almost every command changes state and then calls Frames.Run(), so the output of a
    /// command is read only after that call.
    /// </summary>
    public class HostSession
    {
        public Character Local;
        /// <summary>
        /// Case-insensitive, so "player Bob" and "move bob 1 2" reach the same character. Find
        /// checks "me" before this dictionary, so a player added under the name "me" can never be
        /// found.
        /// </summary>
        public readonly Dictionary<string, Character> Others = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        public ItemDatabase Database;
        public Campfire Fire;
        public Rope Rope;
        public FrogTongue Tongue;
        /// <summary>
        /// Collects the Say lines of the current Execute call only, because Execute clears it
        /// first.
        /// </summary>
        readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// NewCharacter copies this list into each new animator, so an emote added here after a
        /// character exists never reaches that character.
        /// </summary>
        readonly List<string> _loopingEmotes = new List<string>();
        /// <summary>
        /// One counter serves both characters and luggage views, so every PhotonView made here gets
        /// a distinct id. The local scout is made first and gets 100.
        /// </summary>
        int _nextViewId = 100;

        public HostSession(string configDir = null, bool sakura = false)
        {
            // The mod loader's part: the config folder, the Sakura Sanctuary plug-in first, then ours.
            Paths.ConfigPath = configDir ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            // The config folder is set and created before any plug-in component is added below.
            Directory.CreateDirectory(Paths.ConfigPath);
            // When enabled, this plug-in is registered before ours is added on the next line.
            if (sakura) Chainloader.Register(new GameObject("SakuraSanctuary").AddComponent<SakuraSanctuary.SakuraSanctuaryPlugin>());
            new GameObject("BepInEx_Chainloader").AddComponent<Plugin>();
            // The scene is built after both plug-ins exist, and one Frames.Run() follows so that
            // the first command starts after that run.
            BuildScene(sakura);
            Frames.Run();
        }

        void BuildScene(bool sakura)
        {
            new GameObject("RunManager").AddComponent<RunManager>();
            new GameObject("GUIManager").AddComponent<GUIManager>();
            new GameObject("Gamefeel").AddComponent<GamefeelHandler>();
            // The MainCamera tag is what lets Camera.main, read by Status, find this camera.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>().fieldOfView = 70f;
            cam.AddComponent<MainCameraMovement>();
            new GameObject("FallPost").AddComponent<FallPost>();
            new GameObject("PassOutPost").AddComponent<PassOutPost>();
            // Each entry pairs a wheel label with an animation state name.
            new GameObject("EmoteWheel").AddComponent<EmoteWheel>().data = new[]
            {
                new EmoteWheelData("Dance", "A_Scout_Emote_Dance1"),
                new EmoteWheelData("Play Dead", "A_Scout_Emote_PlayDead"),
                new EmoteWheelData("Backflip", "A_Scout_Emote_Backflip"),
            };
            _loopingEmotes.Add("A_Scout_Emote_Dance1"); // the dance loops until it is left
            Fire = new GameObject("Campfire").AddComponent<Campfire>();
            Fire.transform.position = new Vector3(0f, 0f, 30f);
            Rope = new GameObject("Rope").AddComponent<Rope>();
            Rope.transform.position = new Vector3(0f, 5f, 3f);
            // "grab" always uses segments[0], so the rope needs at least this one segment.
            Rope.AddSegment();
            Tongue = new GameObject("Frog Tongue").AddComponent<FrogTongue>();

            Database = new GameObject("ItemDatabase").AddComponent<ItemDatabase>();
            // Only items given a LootData have weight in the Normal pool: Berrynana 30, Lantern,
            // Stone and Compass 20 each, and the scoutmaster bugle 1, which is 91 in all.
            Food("Berrynana", 0.2f).gameObject.AddComponent<LootData>().spawnWeights[SpawnPool.Normal] = 30;
            Food("CookedMeat", 0.4f, ItemTags.Meat);
            Food("Toadstool", 0.1f, ItemTags.Mushroom).gameObject.AddComponent<Action_InflictPoison>();
            Food("Marshmallow", 0.1f);
            Food("EnergyDrink", 0.1f);
            Food("MCFood_Cooked_Beef", 0.4f); // a Minecraft Foods add-on item, known by its name form
            var bandage = Prefab<Item>("Bandages");
            var heal = bandage.gameObject.AddComponent<Action_ModifyStatus>();
            heal.statusType = CharacterAfflictions.STATUSTYPE.Injury;
            // A negative change lowers Injury, so using bandages removes 0.3 of it.
            heal.changeAmount = -0.3f;
            Prefab<Item>("BingBong", ItemTags.Idol).gameObject.AddComponent<Action_AskBingBong>();
            Prefab<Item>("Bugle");
            Prefab<Item>("Bugle_Scoutmaster Variant").gameObject.AddComponent<Action_CallScoutmaster>();
            Database.Objects.Last().gameObject.AddComponent<LootData>().spawnWeights[SpawnPool.Normal] = 1;
            Prefab<Item>("Frisbee");
            Food("Item_Coconut", 0.1f);
            Prefab<Item>("Frog");
            Prefab<Backpack>("Backpack");
            Prefab<Item>("RopeSpool").gameObject.AddComponent<RopeSpool>();
            Prefab<Item>("ClimbingSpike").gameObject.AddComponent<ClimbingSpikeComponent>();
            foreach (var plain in new[] { "Lantern", "Stone", "Compass" })
                Prefab<Item>(plain).gameObject.AddComponent<LootData>().spawnWeights[SpawnPool.Normal] = 20;
            // These get no action and no loot weight, and can only be spawned by name.
            foreach (var reward in new[] { "AntiZooka", "Lantern_Faerie", "PandorasBox", "BookOfBones", "Cure-All" })
                Prefab<Item>(reward);
            if (sakura)
            {
                Food("SakuraDango", 0.2f);
                Food("SakuraMatcha", 0.1f);
                Prefab<Item>("SakuraDaruma");
            }

            // Made after all prefabs, so it takes view id 100. The statics set next make it the
            // local character and player.
            Local = NewCharacter("Scout", PhotonNetwork.LocalPlayer, Vector3.zero);
            PhotonNetwork.LocalPlayer.NickName = "Scout";
            Character.localCharacter = Local;
            Player.localPlayer = Local.player;
            // The session starts in the airport. "island" clears this flag and "airport" sets it
            // again.
            Local.inAirport = true;
        }

        /// <summary>
        /// Puts every prefab 1000 units below the scene and uses one name for the GameObject and
        /// the UI label. Spawn later looks prefabs up by that same string.
        /// </summary>
        T Prefab<T>(string name, ItemTags tags = ItemTags.None) where T : Item
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(0f, -1000f, 0f);
            T item = go.AddComponent<T>();
            item.itemTags = tags;
            item.UIData.itemName = name;
            Database.Add(item);
            return item;
        }

        Item Food(string name, float hunger, ItemTags tags = ItemTags.None)
        {
            Item item = Prefab<Item>(name, tags);
            // restorationAmount is the hunger restored, e.g. 0.2 for Berrynana.
            item.gameObject.AddComponent<Action_RestoreHunger>().restorationAmount = hunger;
            return item;
        }

        Character NewCharacter(string name, Photon.Realtime.Player owner, Vector3 position)
        {
            // Character.Awake runs during AddComponent and creates refs, so refs.view and
            // refs.animator already exist on the next lines.
            var c = new GameObject(name).AddComponent<Character>();
            c.characterName = name;
            c.refs.view.Owner = owner;
            c.refs.view.ViewID = _nextViewId++;
            c.refs.animator.loopingStates.UnionWith(_loopingEmotes);
            c.transform.position = position;
            return c;
        }

        /// <summary>
        /// An unknown name throws ArgumentException, which Execute reports as an "erreur" line. The
        /// name is copied back because Instantiate appends "(Clone)", which would otherwise appear
        /// in Status's "main" field.
        /// </summary>
        public Item Spawn(string name, Vector3 position)
        {
            if (!ItemDatabase.TryGetItem(name, out Item prefab)) throw new ArgumentException("objet inconnu : " + name);
            Item item = Object.Instantiate(prefab.gameObject).GetComponent<Item>();
            item.name = prefab.name;
            item.transform.position = position;
            item.itemState = ItemState.Ground;
            return item;
        }

        public Character Find(string name) =>
            name == "me" ? Local : Others.TryGetValue(name, out var c) ? c : throw new ArgumentException("joueur inconnu : " + name);

        /// <summary>
        /// A point one unit from the local scout along its look direction, e.g. (0,0,1) for a scout
        /// at the origin looking forward.
        /// </summary>
        Vector3 Ahead => AheadOf(Local);

        static Vector3 AheadOf(Character c) => c.transform.position + c.data.lookDirection.normalized;

        void Say(string text) => _out.AppendLine(text);

        /// <summary>
        /// Parses with the invariant culture, so "1.5" is read the same under any system locale.
        /// Bad text throws FormatException, which Execute catches.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Joins the words from index `from` with single spaces, so "give Bugle_Scoutmaster
        /// Variant" yields the full two-word name and runs of spaces collapse.
        /// </summary>
        static string Rest(string[] a, int from) => string.Join(" ", a.Skip(from));

        // Runs one command line and returns what it printed (the console's lines during it included).
        public string Execute(string line)
        {
            // Blank lines and lines starting with # return "" before Console.Out is redirected.
            // Game console output is captured, then the Say lines are appended after it. A missing
            // argument such as "move bob" surfaces as IndexOutOfRangeException and becomes "erreur
            // : …". Exception types outside the filter, such as OverflowException from
            // byte.Parse("300"), propagate to the caller, with Console.Out already restored by the
            // finally block.
            _out.Clear();
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            var console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try { Run(a, line.TrimStart()); }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException || ex is KeyNotFoundException)
            {
                Say("erreur : " + ex.Message);
            }
            finally { Console.SetOut(console); }
            return (captured + _out.ToString()).TrimEnd();
        }

        /// <summary>
        /// Only a[0] is lower-cased, so arguments keep their case. `line` is the untrimmed-right
        /// text and is used where a command needs the spaces inside its argument.
        /// </summary>
        void Run(string[] a, string line)
        {
            Character c;
            switch (a[0].ToLowerInvariant())
            {
                case "wait": Frames.RunSeconds(F(a[1])); break;
                case "key":
                    (a[1].ToUpperInvariant() == "F7" ? Keyboard.current.f7Key : Keyboard.current.f3Key).Press();
                    Frames.Run();
                    break;
                case "screen": Say(GUIRecorder.Screen()); break;
                case "click":
                    // Substring(6) drops "click ", so "click Start run" looks for a control
                    // labelled "Start run".
                    if (int.TryParse(a[1], out int n)) GUIRecorder.Click(n);
                    else if (!GUIRecorder.Click(line.Substring(6).TrimEnd())) Say("aucun contrôle : " + line.Substring(6).TrimEnd());
                    Frames.Run();
                    break;
                case "type":
                    // The regex strips the command, the index and one following space, so "type 2
                    // hello  world" types "hello  world" with its double space kept.
                    GUIRecorder.Type(int.Parse(a[1]), Regex.Replace(line, @"^\S+\s+\S+ ?", ""));
                    Frames.Run();
                    break;
                case "island":
                    RunManager.Instance.StartRun();
                    Local.inAirport = false;
                    Frames.Run();
                    break;
                case "airport": Local.inAirport = true; Frames.Run(); break;
                case "endgame":
                    RunManager.Instance.EndGame();
                    Local.EndGame();
                    Frames.Run();
                    break;
                case "campfire": Fire.Light_Rpc(true, 180f); Frames.Run(); break;
                case "luggage":
                    c = a.Length > 1 ? Find(a[1]) : Local;
                    var luggage = new GameObject("Luggage").AddComponent<Luggage>();
                    // Each luggage gets its own view id before it is opened.
                    luggage.gameObject.AddComponent<PhotonView>().ViewID = _nextViewId++;
                    luggage.transform.position = AheadOf(c);
                    luggage.Interact_CastFinished(c);
                    Say("objets : " + string.Join(", ", luggage.spawnedItems.Select(i => i.GetName())));
                    // Weight keys that the database resolves are shown as prefab names, and the
                    // others by their raw value.
                    Say("poids : " + string.Join(", ", LootData.lastWeights.Select(kv =>
                        $"{(ItemDatabase.TryGetItem(kv.Key, out Item p) ? p.name : kv.Key.ToString())}={kv.Value}")));
                    break;
                case "master":
                    if (!PhotonNetwork.SetMasterClient(Find(a[1]).refs.view.Owner)) Say("pas de room");
                    Frames.Run();
                    break;
                case "player":
                    // Reusing a name replaces the dictionary entry with a new character at (x, 0,
                    // z).
                    Others[a[1]] = NewCharacter(a[1], PhotonNetwork.AddPlayer(a[1]), new Vector3(F(a[2]), 0f, F(a[3])));
                    Frames.Run();
                    break;
                case "move":
                    Find(a[1]).transform.position = new Vector3(F(a[2]), 0f, F(a[3]));
                    Frames.Run();
                    break;
                case "look":
                    c = Find(a[1]);
                    // Points the character's head at the local scout's centre. With bob at (0,0,5)
                    // and the scout at the origin, (0,1,0) minus (0,1.7,5) gives (0,-0.7,-5), then
                    // normalized.
                    c.data.lookDirection = (Local.Center - c.Head).normalized;
                    Frames.Run();
                    break;
                case "kill": Find(a[1]).data.dead = true; Frames.Run(); break;
                case "interact":
                    Find(a[1]).GetComponent<CharacterInteractible>().Interact_CastFinished(Local);
                    Frames.Run();
                    break;
                case "touch":
                    // The contact is simulated by calling OnCollisionEnter directly with a
                    // Collision built on the target's collider.
                    Local.GetComponent<Bodypart>().OnCollisionEnter(new Collision(Find(a[1]).GetComponent<Collider>()));
                    Frames.Run();
                    break;
                case "backpack":
                    c = Find(a[1]);
                    var pack = (Backpack)Spawn("Backpack", c.transform.position);
                    // Items come from a split line, one word each, so a name with a space cannot
                    // be stashed here.
                    foreach (string item in a.Skip(2)) pack.Stash(Spawn(item, c.transform.position));
                    pack.Wear(c);
                    Frames.Run();
                    break;
                case "give":
                    var given = Spawn(Rest(a, 1), Local.Center);
                    given.gameObject.SetActive(false);
                    // When the inventory refuses the item, the spawned copy is destroyed so no
                    // stray item stays in the scene.
                    if (!Local.player.AddItem(given)) { Say("inventaire plein"); Object.Destroy(given.gameObject); }
                    Frames.Run();
                    break;
                case "hold":
                    // A number from 0 to 255 is taken as a slot index, so an item literally named
                    // "3" cannot be selected by name. Otherwise this searches the non-empty slots
                    // for that prefab name and gets -1 when none matches.
                    int slot = byte.TryParse(a[1], out byte s) ? s
                        : Array.FindIndex(Local.player.itemSlots, i => !i.IsEmpty() && i.prefab.name == Rest(a, 1));
                    if (slot < 0) throw new ArgumentException("pas dans l'inventaire : " + Rest(a, 1));
                    Local.refs.items.EquipSlot(Optionable<byte>.Some((byte)slot));
                    Frames.Run();
                    break;
                case "use":
                case "use2":
                    Item held = Local.data.currentItem;
                    if (held == null) { Say("rien en main"); break; }
                    if (a[0] == "use2")
                    {
                        if (held.CanUseSecondary()) held.StartUseSecondary(); else Say("utilisation refusée");
                    }
                    else if (held.CanUsePrimary())
                    {
                        // The primary use runs across a frame: start, one Frames.Run(), then
                        // FinishCastPrimary, then the shared Frames.Run() below.
                        held.StartUsePrimary();
                        Frames.Run();
                        held.FinishCastPrimary();
                    }
                    else Say("utilisation refusée");
                    Frames.Run();
                    break;
                case "ground":
                    // The spawned item becomes the current interactable, which "pickup" and "wear"
                    // then act on.
                    GUIManager.instance.currentInteractable = Spawn(Rest(a, 1), Ahead);
                    Frames.Run();
                    break;
                case "pickup":
                    // When the target is not an Item, nothing happens and nothing is printed.
                    if (GUIManager.instance.currentInteractable is Item aimed) aimed.Interact(Local);
                    Frames.Run();
                    break;
                case "wear":
                    if (GUIManager.instance.currentInteractable is Backpack bp) bp.Wear(Local);
                    Frames.Run();
                    break;
                case "grab":
                    var segment = Rope.segments[0];
                    GUIManager.instance.currentInteractable = segment;
                    if (segment.IsInteractible(Local)) segment.Interact(Local); else Say("corde refusée");
                    Frames.Run();
                    break;
                case "frog":
                    Tongue.RPCA_FrogAction(Local.refs.view, FrogTongue.FrogActionType.AddPoison);
                    Frames.Run();
                    break;
                case "climb":
                    Local.data.isClimbing = a[1] == "on";
                    // Any word other than "on" turns climbing off. "On" also tilts the look down
                    // to (0,-0.9,0.3) normalized, about (0,-0.949,0.316).
                    Local.data.lookDirection = a[1] == "on" ? new Vector3(0f, -0.9f, 0.3f).normalized : Vector3.forward;
                    Frames.Run();
                    break;
                case "water": Local.data.inWater = a[1] == "on" ? 1f : 0f; Frames.Run(); break;
                case "affliction":
                    var type = (CharacterAfflictions.STATUSTYPE)Enum.Parse(typeof(CharacterAfflictions.STATUSTYPE), a[1], true);
                    float amount = F(a[2]);
                    // A negative amount subtracts its absolute value, e.g. "affliction poison
                    // -0.2" subtracts 0.2. An unknown status name makes Enum.Parse throw
                    // ArgumentException.
                    if (amount < 0f) Local.refs.afflictions.SubtractStatus(type, -amount);
                    else Local.refs.afflictions.AddStatus(type, amount);
                    Frames.Run();
                    break;
                case "stamina":
                    // The sign is reversed here: "stamina -0.3" adds 0.3 and "stamina 0.3" uses
                    // 0.3.
                    if (F(a[1]) < 0f) Local.AddStamina(-F(a[1])); else Local.UseStamina(F(a[1]));
                    Frames.Run();
                    break;
                case "scroll":
                    // The flag is held for one run and cleared for the next, giving one press and
                    // one release. Any text other than "+" or "-" sets neither.
                    Local.input.holdSlotForward = a[1] == "+";
                    Local.input.holdSlotBackward = a[1] == "-";
                    Frames.Run();
                    Local.input.holdSlotForward = Local.input.holdSlotBackward = false;
                    Frames.Run();
                    break;
                case "recv":
                    PhotonNetwork.ReceiveText(int.Parse(a[1]), byte.Parse(a[2]), Rest(a, 3));
                    Frames.Run();
                    break;
                case "status": Status(); break;
                default: Say("commande inconnue : " + a[0]); break;
            }
        }

        void Status()
        {
            var aff = Local.refs.afflictions;
            // Prints every status type, with up to three decimals.
            Say("statuts : " + string.Join(", ", Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)).Cast<CharacterAfflictions.STATUSTYPE>()
                .Select(t => $"{t}={aff.GetCurrentStatus(t):0.###}")));
            Say($"endurance : {Local.data.currentStamina:0.###} (+{Local.data.extraStamina:0.###})");
            Say($"force de mouvement : {Local.refs.movement.GetMovementForce():0.###}, bouger : {Local.CheckMovement()}, sauter : {Local.CheckJump()}");
            // Example output: "0:- | 1:Lantern | sac:- | main:-". Empty slots show "-".
            Say("emplacements : " + string.Join(" | ", Local.player.itemSlots.Select((sl, i) => $"{i}:{(sl.IsEmpty() ? "-" : sl.prefab.name)}"))
                + $" | sac:{(Local.player.backpackSlot.IsEmpty() ? "-" : Local.player.backpackSlot.prefab.name)}"
                + $" | main:{(Local.data.currentItem != null ? Local.data.currentItem.name : "-")}");
            Say($"emote : {Local.refs.animations.currentEmote ?? "-"}");
            Say($"caméra : secousse {GamefeelHandler.instance.rotationShake.magnitude:0.###}, fov {Camera.main.fieldOfView:0.#}"
                + $", chute {Object.FindAnyObjectByType<FallPost>().GetComponent<PostVolume>().weight:0.##}"
                + $", évanouissement {Object.FindAnyObjectByType<PassOutPost>().GetComponent<PostVolume>().weight:0.##}");
            foreach (var kv in Others)
            {
                var d = kv.Value.data;
                Say($"{kv.Key} : ({kv.Value.transform.position.x:0.##}, {kv.Value.transform.position.z:0.##}) {(d.dead ? "mort" : "vivant")}"
                    + $", mangeable : {kv.Value.CouldBeEatenBy(Local.player)}");
            }
        }
    }
}
