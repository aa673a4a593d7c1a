using System;
using System.IO;
using System.Linq;
using ElleLia.VF.Save.Data;
using ElleLia.VF.Save.Logic;
using Newtonsoft.Json.Linq;
using SaveExample;
using Xunit;

// The engine stand-in keeps static state (the save folder, the quit handlers), as Unity does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Save.Tests
{
    /// <summary>Starts the module as the example does, in a temporary save folder.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "save-tests", Guid.NewGuid().ToString("N"));
        protected Game Game;

        protected GameTest() => Game = new Game(Folder);

        protected ISaveProjectManager Save => Game.Save;

        /// <summary>A fresh start over the same folder, once every slot is verified.</summary>
        protected void Restart()
        {
            Game.Dispose();
            Game = new Game(Folder);
            Assert.True(Game.RunUntil(() => Save.GetSaveSlots().All(x => !x.IsVerifying)));
        }

        protected SaveSlot SaveNew(string p_name)
        {
            Assert.True(Game.SaveAndWait(done => Save.SaveGameToNewSlot(p_name, done)));
            return Save.GetSaveSlots().Last(x => x.SaveName == p_name);
        }

        protected void AutoSave() => Assert.True(Game.SaveAndWait(done => Save.AutoSaveGame(done)));

        protected SaveSlot Slot(string p_filename) => Save.GetSaveSlots().Single(x => x.Filename == p_filename);

        protected string FileOf(string p_filename) => Path.Combine(Folder, "Saves", p_filename + ".sav");

        protected JObject ReadFile(string p_filename) => JObject.Parse(File.ReadAllText(FileOf(p_filename)));

        protected void SetVersion(string p_filename, int p_version)
        {
            var file = ReadFile(p_filename);
            file["version"] = p_version;
            File.WriteAllText(FileOf(p_filename), file.ToString());
        }

        public void Dispose()
        {
            Game.Dispose();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
