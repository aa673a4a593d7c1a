// The console example: starts the module (Game) and reads one command a line, making the calls that
// a game's menus make. The first argument is the save folder (default: ./saves).
using System;
using System.Linq;
using ElleLia.VF.Save.Data;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SaveExample
{
    public static class Program
    {
        /// <summary>
        /// Printed by the default branch of Run, so "help" and any unknown command word both show
        /// it.
        /// </summary>
        private const string HELP = @"commands:
  list                          the save slots, numbered
  save <name>                   save to a new slot
  saveover <n>                  save over slot n
  autosave                      autosave now
  autosave-every <seconds>      set the autosave interval (0 turns it off)
  wait <seconds>                let game time pass
  delete <n>                    delete slot n
  newest | dummy                show the newest slot | the slot a new save would get
  load <n|name|newest>          load a slot into a fresh scene
  stat <object> <name> <value>  set a statistic
  destroy <object> | spawn      destroy an object | spawn the prefab
  day <n> | settlers <n>        set the day | the settlers count
  show                          the scene's objects
  quit";

        public static void Main(string[] p_args)
        {
            // Without an argument the save folder is "saves", relative to the working directory;
            // the using declaration disposes the game when Main returns.
            using var game = new Game(p_args.Length > 0 ? p_args[0] : "saves");
            // Ticks zero-time frames for up to 2 real seconds until no slot is still verifying;
            // the command loop starts whether or not that finished in time.
            game.RunUntil(() => game.Save.GetSaveSlots().All(x => !x.IsVerifying), 2);
            Console.WriteLine("Save module started; type help for the commands.");

            while (!game.Quit)
            {
                Console.Write("> ");
                var line = Console.ReadLine();
                // End of input (null) counts as "quit", so piped input ends the loop; empty
                // entries are dropped, so a blank line gives no words and is skipped.
                var words = (line ?? "quit").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Any exception from a command, such as a bad number, a missing argument or an
                // unknown name, is printed after the command word and the loop goes on.
                try
                {
                    Run(game, words);
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"{words[0]}: {exception.Message}");
                }
            }
        }

        private static void Run(Game p_game, string[] p_words)
        {
            var save = p_game.Save;
            // The words after the command, joined with single spaces: "save my   game" gives the
            // slot name "my game".
            var rest = string.Join(" ", p_words.Skip(1));
            switch (p_words[0])
            {
                case "list":
                    var slots = save.GetSaveSlots();
                    // Numbers start at 1, matching the number - 1 index used by Slot.
                    Console.WriteLine(slots.Count == 0 ? "no slots" : string.Join("\n", slots.Select((x, i) => $"{i + 1}. {Describe(x)}")));
                    break;
                case "save":
                    Saved(p_game.SaveAndWait(done => save.SaveGameToNewSlot(rest, done)));
                    break;
                case "saveover":
                    Saved(p_game.SaveAndWait(done => save.SaveGameToSlot(Slot(p_game, p_words[1]), done)));
                    break;
                case "autosave":
                    Saved(p_game.SaveAndWait(done => save.AutoSaveGame(done)));
                    break;
                case "autosave-every":
                    p_game.SceneSave.SetAutosaveTime(int.Parse(p_words[1]));
                    break;
                case "wait":
                    // Game time passes in frames of Game.FRAME_TIME; afterwards zero-time frames
                    // run for up to 2 real seconds until the scene's input is enabled again,
                    // before the next command is read.
                    p_game.Pass(float.Parse(p_words[1]));
                    p_game.RunUntil(() => p_game.Input.InputEnabled, 2);
                    break;
                case "delete":
                    save.DeleteSlot(Slot(p_game, p_words[1]));
                    break;
                case "newest":
                    var newest = save.GetNewestSlot();
                    Console.WriteLine(newest == null ? "no slot to load" : Describe(newest));
                    break;
                case "dummy":
                    Console.WriteLine(Describe(save.GetDummySlot()));
                    break;
                case "load":
                    // Only the exact word "newest" picks the newest slot; anything else goes
                    // through Slot, so a slot named "newest" cannot be chosen by name.
                    var selected = rest == "newest" ? save.SelectNewestSlotToLoadGame() : save.SelectSlotToLoadGame(Slot(p_game, rest));
                    Console.WriteLine(!selected ? "cannot load that slot" : p_game.LoadSelected() ? "loaded" : "load failed");
                    break;
                case "stat":
                    // An unknown object name makes Statistics return null, so the assignment
                    // throws and Main prints the error.
                    p_game.Statistics(p_words[1])[p_words[2]] = float.Parse(p_words[3]);
                    break;
                case "destroy":
                    Object.Destroy(p_game.Find(rest).GameObject);
                    break;
                case "spawn":
                    Console.WriteLine("spawned " + p_game.Scene.InstantiatePrefab(p_game.Prefab).name);
                    break;
                case "day":
                    p_game.Day = int.Parse(p_words[1]);
                    break;
                case "settlers":
                    p_game.Settlers = int.Parse(p_words[1]);
                    break;
                case "show":
                    // Objects are looked up by name, so several objects with one name, such as
                    // spawned clones, all show the values of the first one found.
                    foreach (var container in p_game.Scene.Objects)
                    {
                        var body = container.GameObject.GetComponent<Rigidbody>();
                        var values = string.Join(" ", p_game.Statistics(container.GameObject.name).Select(x => $"{x.Key}={x.Value}"));
                        // The cast to ObjectContainer is needed to read the Guid, which the
                        // interface does not expose; kinematic is shown only for objects that
                        // carry a Rigidbody, like the barrel prefab and its clones.
                        Console.WriteLine($"{container.GameObject.name} {((ElleLia.Core.Architecture.Data.ObjectContainer)container).Guid} {values}" +
                                          (body != null ? $" kinematic={body.isKinematic}" : ""));
                    }

                    Console.WriteLine($"day {p_game.Day}, settlers {p_game.Settlers}");
                    break;
                case "quit":
                    // Quitting raises Game's quitting handler, which sets Quit and so ends Main's
                    // loop; the wait gives that up to 30 real seconds.
                    Application.Quit();
                    p_game.RunUntil(() => p_game.Quit, 30);
                    break;
                default:
                    Console.WriteLine(HELP);
                    break;
            }
        }

        private static void Saved(bool p_written) => Console.WriteLine(p_written ? "saved" : "save failed");

        /// <summary>A slot by its number in the list or by its name.</summary>
        private static SaveSlot Slot(Game p_game, string p_slot)
        {
            // A digit string is always taken as a 1-based position ("2" gives slots[1]) and throws
            // when out of range; any other text must equal a slot's SaveName exactly, or First
            // throws.
            var slots = p_game.Save.GetSaveSlots();
            return int.TryParse(p_slot, out var number) ? slots[number - 1] : slots.First(x => x.SaveName == p_slot);
        }

        /// <summary>
        /// SaveUtcTime is read as ticks of a UTC DateTime and printed in the universal sortable "u"
        /// format; the status flags follow in a fixed order.
        /// </summary>
        private static string Describe(SaveSlot p_slot) =>
            $"{p_slot.SaveName} [{p_slot.Filename}] v{p_slot.GameVersion} {new DateTime(p_slot.SaveUtcTime, DateTimeKind.Utc):u} " +
            $"day {p_slot.Day} settlers {p_slot.SettlersCount}" +
            (p_slot.IsAutoSave ? " autosave" : "") + (p_slot.Damaged ? " damaged" : "") +
            (p_slot.Obsolete ? " obsolete" : "") + (p_slot.IsVerifying ? " verifying" : "");
    }
}
