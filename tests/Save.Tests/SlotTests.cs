/*
 * Covers how files in the save folder become slots and how slots are written, named, rotated,
 * deleted and chosen. Tests set version, day and settler count on the harness, write saves, then
 * edit or corrupt files on disk and Restart so the slot list is rebuilt from the folder.
 * Assertions cover slot metadata and flags and the names and JSON versions of files in the Saves
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using ElleLia.Core.Save.Data;
using UnityEngine;
using Xunit;

namespace Save.Tests
{
    public class SlotTests : GameTest
    {
        [Fact]
        public void FilesInTheSaveFolderAreListedAsSlots()
        {
            Application.version = "0.9.1";
            Game.Day = 5;
            Game.Settlers = 8;
            var good = SaveNew("Good");
            SaveNew("Old");
            SaveNew("Up");
            AutoSave();
            Application.version = "1.0.0";
            // Old drops to file version 1 and Up to version 2, and Broken is made unparsable,
            // before the folder is listed again.
            SetVersion("Old", 1);
            SetVersion("Up", 2);
            File.WriteAllText(FileOf("Broken"), "{");

            Restart();

            var listed = Slot("Good");
            Assert.Equal(("Good", "0.9.1", good.SaveUtcTime, 5, 8), (listed.SaveName, listed.GameVersion, listed.SaveUtcTime, listed.Day, listed.SettlersCount));
            Assert.False(listed.IsAutoSave || listed.Damaged || listed.Obsolete);
            Assert.True(Slot("AutosSave").IsAutoSave);
            Assert.True(Slot("Broken").Damaged);
            // A version 1 file is listed as obsolete.
            Assert.True(Slot("Old").Obsolete);
            // A version 2 file is listed as usable, and its file is expected to be rewritten as
            // version 3.
            Assert.Equal(("Up", false), (Slot("Up").SaveName, Slot("Up").Obsolete));
            Assert.Equal(3, (int)ReadFile("Up")["version"]);
        }

        [Fact]
        public void SavingToANewSlotNamesTheFileAfterTheSlot()
        {
            Game.Day = 7;
            Game.Settlers = 12;

            var first = SaveNew("My Save 1!");
            var second = SaveNew("My Save 1!");

            // "My Save 1!" becomes My_Save_1, with spaces turned into underscores and "!" dropped;
            // a second save with that name gets the suffix _1.
            Assert.Equal(("My_Save_1", "My_Save_1_1"), (first.Filename, second.Filename));
            Assert.True(File.Exists(FileOf("My_Save_1")) && File.Exists(FileOf("My_Save_1_1")));
            Assert.Equal((7, 12, false), (first.Day, first.SettlersCount, first.IsDummyFile));
        }

        [Fact]
        public void SavingOverASlotRefusesDamagedOnesAndRewritesObsoleteOnes()
        {
            SaveNew("Old");
            SetVersion("Old", 1);
            File.WriteAllText(FileOf("Broken"), "not json");
            Restart();

            Save.SaveGameToSlot(Slot("Broken"));
            // Running for 0.2 seconds gives any write time to happen; the damaged file must stay
            // unchanged.
            Game.RunUntil(() => false, 0.2);
            Assert.Equal("not json", File.ReadAllText(FileOf("Broken")));

            Assert.True(Slot("Old").Obsolete);
            // An obsolete slot can be overwritten, and after a restart it is no longer obsolete.
            Assert.True(Game.SaveAndWait(done => Save.SaveGameToSlot(Slot("Old"), done)));
            Restart();
            Assert.Equal(("Old", false), (Slot("Old").SaveName, Slot("Old").Obsolete));
        }

        [Fact]
        public void AFailedFirstSaveRemovesItsSlot()
        {
            var failed = false;
            Save.OnFailedGameplaySave += () => failed = true;
            Game.SceneSave.SubscribeRegister((SaveContainerElementRefSO)Game.Assets["QuestsRef"], _ => throw new IOException(), _ => { });

            // A throwing register makes the first save fail, which raises the failure event and
            // removes both slot and file.
            Assert.False(Game.SaveAndWait(done => Save.SaveGameToNewSlot("Doomed", done)));

            Assert.True(failed);
            Assert.DoesNotContain(Save.GetSaveSlots(), x => x.SaveName == "Doomed");
            Assert.False(File.Exists(FileOf("Doomed")));
        }

        [Fact]
        public void AutosavesRotateThroughThreeSlots()
        {
            // Four autosaves fill AutosSave, AutosSave_1 and AutosSave_2, and the fourth reuses
            // AutosSave, making it the newest.
            for (var i = 0; i < 4; i++) AutoSave();
            Assert.Equal("AutosSave", Save.GetNewestSlot().Filename);
            // The fifth moves on to AutosSave_1, so the folder still holds three files.
            AutoSave();

            Assert.Equal(3, Save.GetSaveSlots().Count(x => x.IsAutoSave));
            Assert.Equal(new[] { "AutosSave", "AutosSave_1", "AutosSave_2" },
                Directory.GetFiles(Path.Combine(Folder, "Saves")).Select(Path.GetFileNameWithoutExtension).OrderBy(x => x));
            Assert.Equal("AutosSave_1", Save.GetNewestSlot().Filename);
        }

        [Fact]
        public void AnUpgradedAutosaveCountsOnce()
        {
            AutoSave();
            SetVersion("AutosSave", 2);
            Restart();

            // The autosave upgraded from version 2 at restart still counts as one of the three, so
            // three more autosaves leave three files.
            for (var i = 0; i < 3; i++) AutoSave();

            Assert.Equal(3, Directory.GetFiles(Path.Combine(Folder, "Saves")).Length);
        }

        [Fact]
        public void ADeletedAutosaveLeavesTheRotation()
        {
            for (var i = 0; i < 3; i++) AutoSave();
            Save.DeleteSlot(Slot("AutosSave"));

            // After one of the three autosaves is deleted, the next fills the gap, leaving three
            // autosave slots again.
            AutoSave();

            Assert.Equal(3, Save.GetSaveSlots().Count(x => x.IsAutoSave && x.SaveName == "AutosSave"));
        }

        [Fact]
        public void DeletingASlotRemovesItsFile()
        {
            var slot = SaveNew("Doomed");

            Save.DeleteSlot(slot);

            Assert.DoesNotContain(slot, Save.GetSaveSlots());
            Assert.False(File.Exists(FileOf("Doomed")));
        }

        [Fact]
        public void TheNewestSlotPassesOverUnusableOnes()
        {
            SaveNew("Fine");
            SaveNew("Old");
            SetVersion("Old", 1);
            File.WriteAllText(FileOf("Broken"), "{");

            Game.Dispose();
            // A Game built without Restart's wait still has slots verifying, so no newest slot is
            // reported yet.
            Game = new SaveExample.Game(Folder);
            Assert.Null(Save.GetNewestSlot());

            Restart();
            // Once verified, the newest usable slot is Fine, passing over the obsolete Old and the
            // damaged Broken.
            Assert.Equal("Fine", Save.GetNewestSlot().Filename);

            Save.DeleteSlot(Slot("Fine"));
            // With Fine deleted, no slot can be selected.
            Assert.False(Save.SelectNewestSlotToLoadGame());
        }

        [Fact]
        public void TheDummySlotCarriesTheCurrentState()
        {
            Game.Day = 4;
            Game.Settlers = 9;

            var dummy = Save.GetDummySlot();

            Assert.Equal((Application.version, 4, 9), (dummy.GameVersion, dummy.Day, dummy.SettlersCount));
            // The dummy slot's save time must fall within the last minute.
            Assert.InRange(DateTime.UtcNow.Ticks - dummy.SaveUtcTime, 0, TimeSpan.TicksPerMinute);
        }
    }
}
