// The host's part of the game: what Unity and Zenject do to start the save module. It loads the
// save assets, runs the project and scene installers, builds a small gameplay scene in code and
// ticks frames.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Effects.Logic;
using ElleLia.Core.Identification.Logic;
using ElleLia.Core.Input.Logic;
using ElleLia.Core.Quests.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Statistics.Logic;
using ElleLia.Core.Time.Logic;
using ElleLia.VF.Notification.Logic;
using ElleLia.VF.Save.Data;
using ElleLia.VF.Save.Logic;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace SaveExample
{
    /// <summary>The statistics module's installer, as the game's objects carry it.</summary>
    public class StatisticsInstaller : ObjectContainerInstaller
    {
        [SerializeField] private Dictionary<string, float> _values = new Dictionary<string, float>();

        public override void Install()
        {
            var manager = new StatisticsObjectManager(Container);
            foreach (var value in _values) manager.Values[value.Key] = value.Value;
        }
    }

    public class Game : IDisposable
    {
        /// <summary>Game seconds that one frame of Pass lasts.</summary>
        public const float FRAME_TIME = 0.1f;

        /// <summary>The placed objects: name, scene ID in the scene database, save settings, statistics.</summary>
        private static readonly (string Name, string Guid, string Data, string Statistics)[] PLACED =
        {
            ("Wheel", null, "", "wear:0"),
            ("Crate", "0b3e5c2a-6d1f-4e8a-9b7c-2a4d6f8e0c11", "_priority:'NORMAL'", "durability:100"),
            ("Cart", "7d9f1b3c-5e7a-4c2d-8f0b-3c5e7a9d1f22", "_priority:'CONSTRUCTION',_subObjects:[{GameObject:'Wheel',ID:'wheel'}]", "cargo:0"),
            ("Settler", "2c4e6a8b-0d1f-4a3c-9e5b-7d9f1b3c5e33", "_priority:'SETTLER'", "hunger:10")
        };

        public readonly Dictionary<string, Object> Assets;
        public readonly ProjectContainer Project = new ProjectContainer();
        public readonly ISaveProjectManager Save;
        public readonly TimeProjectManager Time;
        public readonly GameObject Prefab;
        public int Day = 1;
        public int Settlers = 3;
        public bool LoadFailed;
        public bool Quit;

        private readonly DiContainer _projectDi = new DiContainer();
        private readonly List<ITickable> _tickables;
        private GameObject _sceneDatabase;

        public SceneContainer Scene { get; private set; }
        public ISaveSceneManager SceneSave { get; private set; }
        public InputSceneManager Input { get; private set; }
        public GuidSceneManager Guids { get; private set; }

        public Game(string p_saveFolder)
        {
            Application.persistentDataPath = p_saveFolder;
            Application.quitting += QuitHandler;
            Assets = AssetFile.Load(Path.Combine(AppContext.BaseDirectory, "SaveAssets.json"));

            Time = new TimeProjectManager(Project);
            _projectDi.Bind<IProjectContainer>().FromInstance(Project);
            Install("SaveProjectInstaller", _projectDi);
            Save = _projectDi.Resolve<ISaveProjectManager>();
            _tickables = _projectDi.ResolveAll<ITickable>();
            Save.OnGetGameDay += () => Day;
            Save.OnGetGameSettlersAmount += () => Settlers;
            Save.OnFailedGameplayLoad += () => LoadFailed = true;
            Project.Initialize();

            Prefab = Build("Barrel", "_prefabGUID:'barrel'", "fill:50", Assets);
            Prefab.AddComponent<Rigidbody>();
            Save.PrefabsDatabase.RegisterObject(Prefab, "barrel");

            BuildScene();
        }

        /// <summary>Unloads the current scene, if any, and builds the gameplay scene afresh.</summary>
        public void BuildScene()
        {
            UnloadScene();

            Scene = new SceneContainer(Project);
            Guids = new GuidSceneManager(Scene);
            Input = new InputSceneManager(Scene);
            new NotificationSceneManager(Scene);
            new EffectsSceneManager(Scene, (SaveContainerElementRefSO)Assets["EffectsRef"]);
            new QuestSceneManager(Scene, (SaveContainerElementRefSO)Assets["QuestsRef"]);

            var named = new Dictionary<string, Object>(Assets);
            var placed = PLACED.Select(x => Build(x.Name, x.Data, x.Statistics, named)).ToList();
            var player = new GameObject("Player");
            player.AddComponent<ObjectInstaller>();
            AssetFile.Fill(player.AddComponent<SavePlayerInstaller>(), "{_saveRef:'PlayerRef'}", named);
            AssetFile.Fill(player.AddComponent<StatisticsInstaller>(), "{_values:{health:100}}", named);
            placed.Add(player);

            _sceneDatabase = new GameObject("SceneDatabase");
            var objects = PLACED.Where(x => x.Guid != null).Select(x => $"{{GameObject:'{x.Name}',Guid:'{x.Guid}'}}");
            AssetFile.Fill(_sceneDatabase.AddComponent<SaveSceneObjectsDatabase>(), $"{{_objects:[{string.Join(",", objects)}]}}", named);

            var sceneDi = new DiContainer(_projectDi);
            sceneDi.Bind<ISceneContainer>().FromInstance(Scene);
            Install("SaveSceneInstaller", sceneDi);
            SceneSave = sceneDi.Resolve<ISaveSceneManager>();
            Scene.Initialize();

            placed.ForEach(x => x.GetComponent<ObjectInstaller>().Install(Scene));
        }

        private void UnloadScene()
        {
            Scene?.Dispose();
            Object.Destroy(_sceneDatabase);
        }

        private void Install(string p_installer, DiContainer p_container)
        {
            var installer = (ScriptableObjectInstaller)Assets[p_installer];
            installer.Container = p_container;
            installer.InstallBindings();
        }

        /// <summary>A savable object, as a scene or a prefab holds it.</summary>
        private static GameObject Build(string p_name, string p_data, string p_statistics, Dictionary<string, Object> p_named)
        {
            var gameObject = new GameObject(p_name);
            p_named[p_name] = gameObject;
            gameObject.AddComponent<ObjectInstaller>();
            AssetFile.Fill(gameObject.AddComponent<SaveObjectInstaller>(), $"{{_data:{{_subObjects:[],{p_data}}}}}", p_named);
            AssetFile.Fill(gameObject.AddComponent<StatisticsInstaller>(), $"{{_values:{{{p_statistics}}}}}", p_named);
            return gameObject;
        }

        public IObjectContainer Find(string p_name) => Scene.Objects.FirstOrDefault(x => x.GameObject.name == p_name);

        public Dictionary<string, float> Statistics(string p_name) =>
            Find(p_name)?.GetElement<StatisticsObjectManager>().Values;

        /// <summary>One frame: Zenject's tickables, then the containers' element ticks.</summary>
        public void Frame(float p_deltaTime)
        {
            UnityEngine.Time.deltaTime = p_deltaTime;
            _tickables.ForEach(x => x.Tick());
            Project.Tick();
            Scene.Tick();
        }

        /// <summary>Lets game time pass, a frame at a time.</summary>
        public void Pass(float p_seconds)
        {
            for (var time = 0f; time < p_seconds - 0.001f; time += FRAME_TIME) Frame(FRAME_TIME);
        }

        /// <summary>Ticks frames without game time passing until the condition holds or time runs out.</summary>
        public bool RunUntil(Func<bool> p_condition, double p_seconds = 5)
        {
            var watch = Stopwatch.StartNew();
            while (!p_condition())
            {
                if (watch.Elapsed.TotalSeconds > p_seconds) return false;
                Frame(0);
                Thread.Sleep(1);
            }

            return true;
        }

        /// <summary>Saves through the given call and waits until the file is written; false when it failed.</summary>
        public bool SaveAndWait(Action<Action> p_save)
        {
            var done = false;
            var failed = false;
            Action onFailed = () => failed = true;
            Save.OnFailedGameplaySave += onFailed;
            p_save(() => done = true);
            RunUntil(() => done || failed);
            Save.OnFailedGameplaySave -= onFailed;
            return done;
        }

        /// <summary>Loads the selected slot as the game does: a new scene first, then the load.</summary>
        public bool LoadSelected()
        {
            BuildScene();
            LoadFailed = false;
            Save.LoadGameSelectedSlot();
            return RunUntil(() => LoadFailed || !Save.IsLoadingGame) && !LoadFailed;
        }

        private void QuitHandler() => Quit = true;

        public void Dispose()
        {
            UnloadScene();
            Object.Destroy(Prefab);
            Project.Dispose();
            Application.quitting -= QuitHandler;
        }
    }
}
