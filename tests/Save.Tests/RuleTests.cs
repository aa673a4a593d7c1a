/*
 * Checks which objects go into a save and how values are stored: the order of saved scene objects,
 * managers that refuse saving, objects with no IDs, the prefab database, and six value types
 * round-tripped through a file. Scene IDs come from the SaveSceneObjectsDatabase's object-to-Guid
 * map and are compared with the values read back from the written JSON. The last test builds its
 * own SaveController from an extended asset file and ticks it by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;
using ElleLia.Core.Statistics.Data;
using ElleLia.VF.Save.Data;
using ElleLia.VF.Save.Logic;
using Newtonsoft.Json.Linq;
using Sirenix.OdinInspector;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Save.Tests
{
    public class RuleTests : GameTest
    {
        /// <summary>
        /// Manager with fixed answers for CanSaveObject and NeedObjectToBeSave and empty save and
        /// load; tests create it and drop the reference, so its effect on the crate comes only
        /// through the container it is given.
        /// </summary>
        private class Savable : LogicManager<IObjectContainer>, ISavableObjectManager
        {
            public Savable(IObjectContainer p_container, bool p_can, bool p_need) : base(p_container) =>
                (CanSaveObject, Need) = (p_can, p_need);

            public bool CanSaveObject { get; }
            private bool Need { get; }
            public string SaveRegisterID => Guid.Empty.ToString();
            public bool NeedObjectToBeSave() => Need;
            public void Save(ISaveRegisterController p_register) { }
            public void Load(ILoadRegisterController p_register) { }
        }

        private string SceneID(string p_name) =>
            Object.FindObjectOfType<SaveSceneObjectsDatabase>().ObjectToGuid[Game.Find(p_name).GameObject].ToString();

        /// <summary>
        /// Each runtime entry of SceneObjectsRef keeps its scene ID under values field "1"; a
        /// spawned prefab's entry holds an empty string there.
        /// </summary>
        private List<string> SavedSceneIDs(string p_filename) =>
            ReadFile(p_filename)["registers"]["SceneObjectsRef"]["runtime"].Select(x => (string)x["values"]["1"]).ToList();

        [Fact]
        public void ObjectsAreSavedSettlersFirstThenConstructions()
        {
            Game.Scene.InstantiatePrefab(Game.Prefab);

            SaveNew("Order");

            // Expected order: the settler, then cart and crate, then the spawned prefab with an
            // empty scene ID.
            Assert.Equal(new[] { SceneID("Settler"), SceneID("Cart"), SceneID("Crate"), "" }, SavedSceneIDs("Order"));
        }

        [Fact]
        public void OneManagerThatCannotBeSavedKeepsTheObjectOut()
        {
            var crate = Game.Find("Crate");
            var manager = crate.GetElement<SaveObjectManager>();
            new Savable(crate, true, true);
            new Savable(crate, true, false);
            // One manager that needs saving is enough for the crate's SaveObjectManager to report
            // that saving is needed.
            Assert.True(manager.CanSaveObject() && manager.NeedToSaveObject());

            // A single manager that cannot be saved keeps the whole crate out of the file.
            new Savable(crate, false, false);
            SaveNew("Out");

            Assert.DoesNotContain(SceneID("Crate"), SavedSceneIDs("Out"));
            Assert.False(Game.Find("Wheel").GetElement<SaveObjectManager>().CanSaveObject());
            var data = new SaveObjectData();
            // With _dontSave set, the manager refuses both saving and needing, even with no
            // savable managers attached.
            AssetFile.Fill(data, "{_dontSave:true,_subObjects:[]}", Game.Assets);
            var dontSave = new SaveObjectManager(new ObjectContainer(Game.Scene, Game.Prefab), data);
            Assert.False(dontSave.CanSaveObject() || dontSave.NeedToSaveObject());
        }

        [Fact]
        public void AnObjectWithoutIDsIsLeftOutWithAnError()
        {
            // A GameObject installed with save data but neither a prefab nor a scene ID.
            var stray = new GameObject("Stray");
            stray.AddComponent<ObjectInstaller>();
            AssetFile.Fill(stray.AddComponent<SaveObjectInstaller>(), "{_data:{_subObjects:[]}}", Game.Assets);
            stray.GetComponent<ObjectInstaller>().Install(Game.Scene);
            var errors = new StringWriter();
            var console = Console.Error;
            Console.SetError(errors);

            SaveNew("Stray");

            Console.SetError(console);
            // The error names the object, with empty parentheses where an ID would go.
            Assert.Contains("\"Stray\" () has no Prefab or Scene ID", errors.ToString());
            // Only the three scene objects carry a scene ID; the stray adds none.
            Assert.Equal(3, SavedSceneIDs("Stray").Count(x => x != null));
        }

        [Fact]
        public void ThePrefabsDatabaseKeepsOneEntryAPrefab()
        {
            var database = new SavePrefabsDatabaseSO();
            // The private _elements list is read by reflection to count entries.
            IList Elements() => (IList)typeof(SavePrefabsDatabaseSO).GetField("_elements", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(database);
            database.RegisterObject(Game.Prefab, "old-id");
            // Registering the same prefab again replaces its ID instead of adding an entry.
            database.RegisterObject(Game.Prefab, "Barrel-ID");

            Assert.Single(Elements());
            Assert.Same(Game.Prefab, database.GetPrefabByID("Barrel-ID"));
            Assert.Null(database.GetPrefabByID(null));
            var element = (ISearchFilterable)Elements()[0];
            // Matching ignores case, and partial text such as "BARR" is enough.
            Assert.True(element.IsMatch("barrel-id") && element.IsMatch("BARR"));
            Assert.False(element.IsMatch("crate"));

            // Filling from JSON replaces the elements: one valid entry, one with a null prefab and
            // one with an empty GUID.
            AssetFile.Fill(database, "{_elements:[{Prefab:'Barrel',GUID:'b1'},{Prefab:null,GUID:'b2'},{Prefab:'Barrel',GUID:''}]}",
                new Dictionary<string, Object> { ["Barrel"] = Game.Prefab });

            Assert.Same(Game.Prefab, database.GetPrefabByID("b1"));
            // The null-prefab entry resolves to nothing, and the earlier "Barrel-ID" is gone with
            // the replaced list.
            Assert.Null(database.GetPrefabByID("b2") ?? database.GetPrefabByID("Barrel-ID"));
            Assert.False(((ISearchFilterable)Elements()[1]).IsMatch("b2"));
        }

        [Fact]
        public void TheSixSaveTypesRoundTripThroughASaveFile()
        {
            var assets = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SaveAssets.json")));
            // Adds a ushort save type with default 7, a register definition listing seven element
            // types, and a reference to that register.
            assets.Add(JObject.Parse("{name:'TestUshort',type:'ElleLia.VF.Save.Data.UshortSaveTypeSO, ElleLia.VF.Save',_default:7}"));
            assets.Add(JObject.Parse("{name:'TestRegister',type:'ElleLia.Core.Save.Data.SaveRegisterDefinitionSO, Stubs',_elements:" +
                                     "['Type','StatModifier','StatModifiersReference','InspectorStatsModifiers','InspectorExStatReference','TestUshort','Ushort']}"));
            assets.Add(JObject.Parse("{name:'TestRef',type:'ElleLia.Core.Save.Data.SaveContainerElementRefSO, Stubs',_definition:'TestRegister'}"));
            var path = Path.Combine(Folder, "assets.json");
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, assets.ToString());
            var loaded = AssetFile.Load(path);
            var controller = new SaveController((SaveFileDefinitionSO)loaded["SaveFileDefinition"], (SaveElementsDatabaseSO)loaded["SaveElementsDatabase"]);
            object[] values = null;
            // The save callback fills every index but 5, so reading it back should yield
            // TestUshort's default 7; index 6 holds 65535, the ushort maximum.
            controller.SubscribeCallbacks((SaveContainerElementRefSO)loaded["TestRef"], register =>
            {
                register.SetValue(0, typeof(SaveSlot));
                register.SetValue(1, new StatisticModifier());
                register.SetValue(2, new StatModifiersReference());
                register.SetValue(3, new InspectorStatsModifiers());
                register.SetValue(4, new InspectorExhaustibleStatisticReference());
                register.SetValue(6, (ushort)65535);
            }, register => values = new object[]
            {
                register.GetValue<Type>(0), register.GetValue<StatisticModifier>(1), register.GetValue<StatModifiersReference>(2),
                register.GetValue<InspectorStatsModifiers>(3), register.GetValue<InspectorExhaustibleStatisticReference>(4),
                register.GetValue<ushort>(5), register.GetValue<ushort>(6)
            });

            var saved = false;
            // Save and load complete asynchronously; each RunUntil step ticks the controller by
            // hand until the callbacks set their flags.
            controller.SaveFileInstance("Types", new SaveController.CallbackArgs { SuccessCallback = () => saved = true });
            Assert.True(Game.RunUntil(() => { controller.Tick(); return saved; }));
            controller.LoadFileInstance("Types");
            Assert.True(Game.RunUntil(() => { controller.Tick(); return values != null; }));

            Assert.Equal(typeof(SaveSlot), values[0]);
            Assert.All(values.Skip(1).Take(4), x => Assert.NotNull(x));
            Assert.Equal(new object[] { (ushort)7, (ushort)65535 }, values.Skip(5));
        }
    }
}
