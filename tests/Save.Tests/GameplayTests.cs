using System;
using System.IO;
using System.Linq;
using System.Threading;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Time.Data;
using ElleLia.VF.Save.Data;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Save.Tests
{
    public class GameplayTests : GameTest
    {
        [Fact]
        public void TimedAutosaveHoldsInputAndRunsTimeWhileSaving()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured so the "Autosaving..." message can be checked; the
            // original writer is kept and put back after the loop.
            Console.SetOut(output);
            // Pausing first lets the test see the autosave switch time to Run and then back to
            // Pause.
            Game.Time.SetTimeMode(TimeMode.Pause);
            // With a 2-second autosave interval and 0.5-second frames, the save starts on the
            // fourth frame (4 × 0.5 = 2), when input is turned off.
            Game.SceneSave.SetAutosaveTime(2);

            var frames = 0;
            // The 10-frame cap stops the loop if the autosave never fires.
            while (Game.Input.InputEnabled && frames < 10)
            {
                Game.Frame(0.5f);
                frames++;
            }

            Console.SetOut(console);
            Assert.Equal(4, frames);
            Assert.Equal(TimeMode.Run, Game.Time.CurrentTimeMode);
            Assert.Contains("Autosaving...", output.ToString());
            // RunUntil reports whether the condition came true; input coming back marks the end of
            // the autosave, and the earlier Pause mode is expected to return.
            Assert.True(Game.RunUntil(() => Game.Input.InputEnabled));
            Assert.Equal(TimeMode.Pause, Game.Time.CurrentTimeMode);

            // An autosave time of zero is expected to stop the timer, so ten more seconds still
            // leave only the first autosave's slot.
            Game.SceneSave.SetAutosaveTime(0);
            Game.Pass(10);
            Assert.Single(Save.GetSaveSlots());

            // A register save callback that throws IOException makes the next autosave fail; input
            // and the paused time mode must still be restored afterwards.
            Game.SceneSave.SubscribeRegister((SaveContainerElementRefSO)Game.Assets["QuestsRef"], _ => throw new IOException(), _ => { });
            Game.SceneSave.SetAutosaveTime(1);
            Game.Pass(1.5f);
            Assert.True(Game.RunUntil(() => Game.Input.InputEnabled));
            Assert.Equal(TimeMode.Pause, Game.Time.CurrentTimeMode);
        }

        [Fact]
        public void LoadingRestoresTheSavedSceneIntoAFreshOne()
        {
            // Statistics changes, a destroyed scene object and a spawned prefab are saved; the
            // prefab's container Guid is kept to check it survives the round trip.
            Game.Statistics("Crate")["durability"] = 42;
            Game.Statistics("Wheel")["wear"] = 5;
            Game.Statistics("Player")["health"] = 60;
            Object.Destroy(Game.Find("Settler").GameObject);
            var barrel = Game.Scene.InstantiatePrefab(Game.Prefab);
            var barrelGuid = ((ObjectContainer)barrel.GetComponent<ObjectInstaller>().ObjectContainer).Guid;
            Game.Statistics(barrel.name)["fill"] = 7;
            SaveNew("Full");
            // Restart rebuilds the game over the same folder, so the load goes into a fresh scene
            // instead of the modified one.
            Restart();

            bool pausedDuringLoad = false, heldDuringLoad = false;
            // The handler samples state while loaded data is applied: the project tick should be
            // paused and the spawned barrel's Rigidbody held kinematic.
            Save.OnSuccessGameplayLoad += () =>
            {
                pausedDuringLoad = Game.Project.TickPaused;
                heldDuringLoad = Game.Find("Barrel(Clone)").GameObject.GetComponent<Rigidbody>().isKinematic;
            };
            Assert.True(Save.SelectSlotToLoadGame(Slot("Full")));
            Assert.True(Game.LoadSelected());

            Assert.Equal(42, Game.Statistics("Crate")["durability"]);
            Assert.Equal(5, Game.Statistics("Wheel")["wear"]);
            Assert.Equal(60, Game.Statistics("Player")["health"]);
            Assert.Null(Game.Find("Settler"));
            var loaded = (ObjectContainer)Game.Find("Barrel(Clone)");
            Assert.Equal((barrelGuid, 7f), (loaded.Guid, Game.Statistics("Barrel(Clone)")["fill"]));
            // The reloaded barrel must be the very object the Guid registry returns for the saved
            // Guid.
            Assert.Same(loaded, Game.Guids.Objects[barrelGuid]);
            Assert.True(pausedDuringLoad && heldDuringLoad);
            Assert.False(Game.Project.TickPaused || loaded.GameObject.GetComponent<Rigidbody>().isKinematic);

            // A second load of the same slot, started with LoadGameSelectedSlot and awaited on
            // IsLoadingGame, is expected to leave this hand-set kinematic flag in place.
            loaded.GameObject.GetComponent<Rigidbody>().isKinematic = true;
            Assert.True(Save.SelectSlotToLoadGame(Slot("Full")));
            Save.LoadGameSelectedSlot();
            Assert.True(Game.RunUntil(() => !Save.IsLoadingGame));
            Assert.True(loaded.GameObject.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void AFailedLoadIsReported()
        {
            var slot = SaveNew("Gone");
            // An empty SaveSlot cannot be selected.
            Assert.False(Save.SelectSlotToLoadGame(new SaveSlot()));

            Assert.True(Save.SelectSlotToLoadGame(slot));
            // Deleting the file after selection makes the load fail; the cursor is shown first so
            // the test can check it is hidden and the tick unpaused after the failure.
            File.Delete(FileOf("Gone"));
            Cursor.visible = true;
            Assert.False(Game.LoadSelected());
            Assert.False(Cursor.visible || Game.Project.TickPaused);

            // A throwing post-load handler makes LoadSelected report failure, and the module is
            // expected to stay in the loading state with the tick paused.
            Save.OnPostGameplayLoad += () => throw new InvalidOperationException();
            Assert.True(Save.SelectSlotToLoadGame(SaveNew("Other")));
            Assert.False(Game.LoadSelected());
            Assert.True(Save.IsLoadingGame && Game.Project.TickPaused);
        }

        [Fact]
        public void QuitWaitsForTheSaveBeingWritten()
        {
            using var written = new ManualResetEventSlim();
            // The third argument blocks for up to 5 seconds until the event is set, holding the
            // write open.
            Save.SaveGameToNewSlot("Last", null, () => written.Wait(5000));

            // A quit requested during the write must not complete on the next frame.
            Application.Quit();
            Game.Frame(0);
            Assert.False(Game.Quit);

            // Releasing the event lets the write finish, after which the quit goes through and the
            // file exists.
            written.Set();
            Assert.True(Game.RunUntil(() => Game.Quit));
            Assert.True(File.Exists(FileOf("Last")));
        }

        [Fact]
        public void TheSceneManagerSubscribesItsRegistersAndUndoesThemOnDispose()
        {
            var calls = 0;
            // The counting callback on QuestsRef shows whether the register is still subscribed at
            // each save.
            Game.SceneSave.SubscribeRegister((SaveContainerElementRefSO)Game.Assets["QuestsRef"], _ => calls++, _ => { });
            SaveNew("Before");
            Assert.Equal(new[] { "SlotDataRef", "EffectsRef", "QuestsRef", "SceneObjectsRef", "DestroyedObjectsRef", "PlayerRef" },
                ((Newtonsoft.Json.Linq.JObject)ReadFile("Before")["registers"]).Properties().Select(x => x.Name));

            // Disposing the scene manager is expected to unsubscribe its registers, so the next
            // file holds only SlotDataRef and the counter stays at one.
            Game.Scene.Dispose();
            SaveNew("After");

            Assert.Equal(new[] { "SlotDataRef" }, ((Newtonsoft.Json.Linq.JObject)ReadFile("After")["registers"]).Properties().Select(x => x.Name));
            Assert.Equal(1, calls);
        }
    }
}
