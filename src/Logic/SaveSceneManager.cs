/*
 * Coordinates saving and loading for one scene. It registers save and load callbacks with the
 * project save manager for effects, quests, scene objects and the IDs of destroyed objects, and it
 * runs a timed autosave. On load, each saved record is matched to a scene object through the scene
 * database's GUID map, and records without a scene ID are spawned from prefabs. The constructor
 * resolves only project services and the database, so InitializeElement must run before
 * TickElement uses the input and notification managers. _destroyedObjects and _heldBodies carry
 * state between the save, load and post-load steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Effects.Logic;
using ElleLia.Core.Identification.Logic;
using ElleLia.Core.Input.Logic;
using ElleLia.Core.Quests.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;
using ElleLia.Core.Time.Data;
using ElleLia.Core.Time.Logic;
using ElleLia.VF.Notification.Logic;
using ElleLia.VF.Save;
using ElleLia.VF.Save.Data;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.Localization;

namespace ElleLia.VF.Save.Logic
{
    internal class SaveSceneManager : LogicManager<ISceneContainer>, ISaveSceneManager
    {
        private readonly SaveProjectManager _saveProjectManager;
        private readonly ITimeProjectManager _timeProjectManager;

        private INotificationSceneManager _notificationSceneManager;
        private IInputSceneManager _inputSceneManager;

        private readonly SaveContainerElementRefSO _sceneObjectsReference;
        private readonly SaveContainerElementRefSO _destroyedObjectsReference;
        private readonly LocalizedString _autosavingNotification;
        private readonly Sprite _autosavingIcon;

        /// <summary>
        /// Holds every triple passed to SubscribeRegister, including ones added by other code.
        /// DisposeElement uses it to unregister them. Removal matches by tuple equality, so it
        /// needs the same ref and equal delegates, meaning the same target and method.
        /// </summary>
        private readonly List<(SaveContainerElementRef, SaveController.SaveCallback, SaveController.LoadCallback)>
            _registeredCallbacks;

        /// <summary>
        /// Holds the scene GUID strings of objects destroyed during play. Because it is a set,
        /// marking the same object twice stores it once.
        /// </summary>
        private readonly HashSet<string> _destroyedObjects;
        private readonly List<Rigidbody> _heldBodies = new List<Rigidbody>();

        private readonly SaveSceneObjectsDatabase _saveSceneObjectsDatabase;
        private IGuidSceneManager _guidSceneManager;
        public IGuidSceneManager GuidSceneManager => _guidSceneManager;

        /// <summary>
        /// _autoSaveTime is the interval in seconds, and any value of zero or less disables
        /// autosave. _autoSaveTimer counts the seconds left until the next autosave.
        /// </summary>
        private float _autoSaveTime;
        private float _autoSaveTimer;

        public SaveSceneManager(ISceneContainer p_container, SaveContainerElementRefSO p_sceneObjectsReference,
            SaveContainerElementRefSO p_destroyedObjectsReference, LocalizedString p_autosavingNotification, Sprite p_autosavingIcon)
            : base(p_container)
        {
            // Scene elements are not looked up here; they are resolved in InitializeElement.
            _timeProjectManager = Container.Project.GetElement<ITimeProjectManager>(true);
            _saveProjectManager = Container.Project.GetElement<SaveProjectManager>(true);

            _sceneObjectsReference = p_sceneObjectsReference;
            _destroyedObjectsReference = p_destroyedObjectsReference;
            _autosavingNotification = p_autosavingNotification;
            _autosavingIcon = p_autosavingIcon;

            _registeredCallbacks = new();
            _destroyedObjects = new();

            // GetSaveObjectSceneID reads this database without a null check, so the scene is
            // expected to contain one.
            _saveSceneObjectsDatabase = GameObject.FindObjectOfType<SaveSceneObjectsDatabase>();
        }

        public void InitializeElement()
        {
            _guidSceneManager = Container.GetElement<IGuidSceneManager>(true);

            _notificationSceneManager = Container.GetElement<INotificationSceneManager>(true);
            _inputSceneManager = Container.GetElement<IInputSceneManager>(true);

            var effectsManager = Container.GetElement<EffectsSceneManager>(true);
            SubscribeRegister(effectsManager.Config.SaveRef, effectsManager.Save, effectsManager.Load);

            var questsManager = Container.GetElement<IQuestSceneManager>(true);
            SubscribeRegister(questsManager.SaveReference, questsManager.Save, questsManager.Load);

            SubscribeRegister(_sceneObjectsReference, SaveSceneObjectsHandler, LoadSceneObjectsHandler);
            SubscribeRegister(_destroyedObjectsReference, SaveDestroyedObjects, LoadDestroyedObjects);

            // The quest callback is added first, then ReleaseHeldBodies, so after a load they run
            // in that order.
            _saveProjectManager.OnPostGameplayLoad += questsManager.AfterLoadCallback;
            _saveProjectManager.OnPostGameplayLoad += ReleaseHeldBodies;
        }

        public void DisposeElement()
        {
            var effectsManager = Container.GetElement<EffectsSceneManager>(true);
            UnsubscribeRegister(effectsManager.Config.SaveRef, effectsManager.Save, effectsManager.Load);

            var questsManager = Container.GetElement<IQuestSceneManager>(true);
            UnsubscribeRegister(questsManager.SaveReference, questsManager.Save, questsManager.Load);

            UnsubscribeRegister(_sceneObjectsReference, SaveSceneObjectsHandler, LoadSceneObjectsHandler);
            UnsubscribeRegister(_destroyedObjectsReference, SaveDestroyedObjects, LoadDestroyedObjects);

            _saveProjectManager.OnPostGameplayLoad -= questsManager.AfterLoadCallback;
            _saveProjectManager.OnPostGameplayLoad -= ReleaseHeldBodies;

            // The four registrations above have already been removed from the list, so this loop
            // only unregisters callbacks that other code added through the public
            // SubscribeRegister.
            foreach (var tuple in _registeredCallbacks)
            {
                _saveProjectManager.UnsubscribeRegister(tuple.Item1, tuple.Item2, tuple.Item3);
            }
        }

        public void TickElement()
        {
            // With an interval of 300, the timer starts at 300 and loses each frame's delta. When
            // it reaches zero or below it is reset to 300, not carried over, so any overshoot is
            // dropped.
            if (_autoSaveTime > 0)
            {
                _autoSaveTimer -= UnityEngine.Time.deltaTime;
                if (_autoSaveTimer <= 0)
                {
                    _autoSaveTimer = _autoSaveTime;

                    // Input stays off and time runs normally for the whole save; both are restored
                    // when the save succeeds or fails.
                    _inputSceneManager.DisableInput();
                    // The current mode is captured in a local so the Restore closure can put it
                    // back afterwards.
                    var timeMode = _timeProjectManager.CurrentTimeMode;
                    _timeProjectManager.SetTimeMode(TimeMode.Run);

                    _notificationSceneManager.Print(new DefaultNotification(_autosavingNotification.GetLocalizedString(), _autosavingIcon));

                    // Restore serves as both the success callback and the failure handler. It
                    // unhooks itself first, so a later failed save cannot run a stale restore with
                    // an old time mode.
                    void Restore()
                    {
                        _saveProjectManager.OnFailedGameplaySave -= Restore;
                        _inputSceneManager.EnableInput();
                        _timeProjectManager.SetTimeMode(timeMode);
                    }

                    // The failure handler is attached before AutoSaveGame is called, so a failure
                    // raised during that call is still handled.
                    _saveProjectManager.OnFailedGameplaySave += Restore;
                    _saveProjectManager.AutoSaveGame(p_callback: Restore);
                }
            }
        }

        public void SubscribeRegister(SaveContainerElementRef p_ref, SaveController.SaveCallback p_saveCallback,
            SaveController.LoadCallback p_loadCallback)
        {
            _registeredCallbacks.Add((p_ref, p_saveCallback, p_loadCallback));
            _saveProjectManager.SubscribeRegister(p_ref, p_saveCallback, p_loadCallback);
        }

        public void UnsubscribeRegister(SaveContainerElementRef p_ref, SaveController.SaveCallback p_saveCallback,
            SaveController.LoadCallback p_loadCallback)
        {
            // List.Remove drops only the first matching triple. If the same triple was registered
            // twice, one copy stays in the list.
            _registeredCallbacks.Remove((p_ref, p_saveCallback, p_loadCallback));
            _saveProjectManager.UnsubscribeRegister(p_ref, p_saveCallback, p_loadCallback);
        }

        /// <summary>
        /// Zero stops autosave and clears the timer, and a negative value also stops ticking
        /// because TickElement needs a positive interval. For example, if 60 is set while 20
        /// seconds remain, the next save comes in 20 seconds and then every 60 seconds. If the
        /// timer had already run out, it restarts at the full interval.
        /// </summary>
        public void SetAutosaveTime(int p_seconds)
        {
            _autoSaveTime = p_seconds;
            if (p_seconds == 0)
            {
                _autoSaveTimer = 0f;
            }
            else if (_autoSaveTimer <= 0f)
            {
                _autoSaveTimer = _autoSaveTime;
            }
        }

        /// <summary>
        /// The lookup is keyed by the manager's GameObject. An object missing from the database map
        /// returns null, so it can neither be marked destroyed nor be matched on load.
        /// </summary>
        public Guid? GetSaveObjectSceneID(ISaveObjectManager p_manager)
        {
            if (_saveSceneObjectsDatabase.ObjectToGuid.TryGetValue(p_manager.Container.GameObject, out var guid))
            {
                return guid;
            }

            return null;
        }

        public void MarkSaveObjectAsDestroyed(SaveObjectManager p_manager)
        {
            var guid = GetSaveObjectSceneID(p_manager);
            if (guid != null)
            {
                // Stored as a string so it compares equal to the guid.Value.ToString() check in
                // LoadDestroyedObjects.
                _destroyedObjects.Add(guid.ToString());
            }
        }

        private void SaveDestroyedObjects(ISaveRegisterController p_register)
        {
            // Slot 0 of this register holds the array of destroyed GUID strings.
            p_register.SetValue(0, _destroyedObjects.ToArray());
        }

        private void LoadDestroyedObjects(ILoadRegisterController p_register)
        {
            // The set is replaced, not merged, so it matches the loaded save exactly. Any scene
            // object whose GUID is in the set is then destroyed.
            _destroyedObjects.Clear();
            _destroyedObjects.AddRange(p_register.GetValue<string[]>(0));

            for (var i = Container.Objects.Count - 1; i >= 0; i--)
            {
                var containerElement = Container.Objects.ElementAt(i);

                if (containerElement.GetElement<SaveObjectManager>(false) is not { } saveObject)
                {
                    continue;
                }

                var guid = GetSaveObjectSceneID(saveObject);
                if (guid == null)
                {
                    continue;
                }

                if (_destroyedObjects.Contains(guid.Value.ToString()))
                {
                    UnityEngine.Object.Destroy(saveObject.Container.GameObject);
                }
            }
        }

        private void SaveSceneObjectsHandler(ISaveRegisterController p_parentRegister)
        {
            // Runtime registers from the previous save are cleared, so each save writes a fresh
            // list of scene objects.
            p_parentRegister.RemoveAllRuntimeElements();

            var managersByPriority = new Dictionary<SaveObjectPriority, List<SaveObjectManager>>();

            foreach (var containerElement in Container.Objects)
            {
                if (containerElement == null || containerElement.GameObject == null)
                {
                    Debug.LogError("Found null object in scene container!!!");
                    continue;
                }

                var saveObject = containerElement.GetElement<SaveObjectManager>(false);
                // The null-conditional check skips elements with no manager as well as managers
                // that cannot save. NeedToSaveObject is only called when CanSaveObject returned
                // true.
                if (saveObject?.CanSaveObject() != true || !saveObject.NeedToSaveObject())
                {
                    continue;
                }

                if (!managersByPriority.TryGetValue(saveObject.Data.Priority, out var list))
                {
                    // The capacity is the total object count, which is the most a single priority
                    // can hold.
                    list = new List<SaveObjectManager>(Container.Objects.Count);
                    managersByPriority[saveObject.Data.Priority] = list;
                }

                list.Add(saveObject);
            }

            // Enum values are ordered by number, highest first, so values 0, 1 and 2 are written
            // as 2, 1, 0. Priorities with no managers are skipped. The int[] cast requires an
            // int-backed enum.
            foreach (var priority in ((int[])Enum.GetValues(typeof(SaveObjectPriority)))
                        .OrderByDescending(x => x)
                        .Cast<SaveObjectPriority>())
            {
                if (!managersByPriority.TryGetValue(priority, out var managers))
                {
                    continue;
                }

                for (int i = 0; i < managers.Count; i++)
                {
                    // C# shares a for-loop variable across iterations. A lambda capturing i would
                    // see managers.Count when it runs later and index out of range, so each lambda
                    // captures its own copy.
                    int index = i;
                    // Each object gets a runtime register built from the template found under
                    // SAVE_REGISTER_ID, and the indexer throws if that template is absent. The
                    // manager writes its data only when the deferred callback runs.
                    var newRegisterGuid = p_parentRegister.CreateRuntimeRegister(
                        _saveProjectManager.SaveElementsDatabase.GuidToRegister[new Guid(
                            SaveObjectManager.SAVE_REGISTER_ID)]);

                    p_parentRegister.SubscribeRuntimeRegisterSaveCallback(
                        newRegisterGuid,
                        register => managers[index].SaveSceneObjectHandler(register));
                }
            }
        }

        private void LoadSceneObjectsHandler(ILoadRegisterController p_parentRegister)
        {
            // Maps scene GUID strings to managers. If two managers share a GUID, the later one
            // overwrites the earlier. The map is built once and shared by every register passed to
            // the load callback.
            var lookup = new Dictionary<string, SaveObjectManager>();
            foreach (var containerElement in Container.Objects)
            {
                var manager = containerElement.GetElement<SaveObjectManager>(false);
                if (manager == null)
                {
                    continue;
                }

                var saveObjectSceneID = GetSaveObjectSceneID(manager);
                if (saveObjectSceneID != null)
                {
                    lookup[saveObjectSceneID.ToString()] = manager;
                }
            }

            p_parentRegister.SubscribeRuntimeRegisterLoadCallback(
                register => LoadSceneObjectRegisterHandler(register, lookup));
        }

        private void LoadSceneObjectRegisterHandler(ILoadRegisterController p_register,
            Dictionary<string, SaveObjectManager> p_managersLookup)
        {
            // Slot 1 holds the scene ID and slot 0 the prefab ID. A record whose ID matches no
            // object, or whose object cannot be saved, is skipped without a log.
            var saveObjectSceneID = p_register.GetValue<string>(1);
            if (!string.IsNullOrEmpty(saveObjectSceneID) && saveObjectSceneID != Guid.Empty.ToString())
            {
                if (p_managersLookup.TryGetValue(saveObjectSceneID, out var manager) && manager.CanSaveObject())
                {
                    manager.LoadSceneObjectHandler(p_register);
                }
            }
            else
            {
                InvokeSpawnAndLoadSceneDynamicObject(p_register);
            }
        }

        private void InvokeSpawnAndLoadSceneDynamicObject(ILoadRegisterController p_register)
        {
            // If the prefab ID is unknown, the error is logged and the record is skipped, with
            // nothing spawned.
            var prefabID = p_register.GetValue<string>(0);
            var prefab = _saveProjectManager.PrefabsDatabase.GetPrefabByID(prefabID);
            if (prefab == null)
            {
                Debug.LogError("Failed to load prefab with ID \"" + prefabID + "\"!!");
                return;
            }

            // Each later failure returns early and leaves the instantiated object in the scene
            // with no data loaded. Its rigidbody, if any, stays held until ReleaseHeldBodies runs.
            var spawnedObject = Container.InstantiatePrefab(prefab);

            var rb = spawnedObject.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // The body is held kinematic so physics cannot move the object while the rest of
                // the save loads; ReleaseHeldBodies releases it after gameplay loading ends.
                _heldBodies.Add(rb);
                rb.isKinematic = true;
            }

            IObjectContainer container = null;
            if (spawnedObject.TryGetComponent<ObjectInstaller>(out var installer))
            {
                container = installer.ObjectContainer;
            }

            if (container == null)
            {
                Debug.LogError("Failed to get container from obj \"" + spawnedObject.name + "\"");
                return;
            }

            var saveObjectManager = container.GetElement<SaveObjectManager>(false);
            if (saveObjectManager == null)
            {
                Debug.LogError("Failed to get SaveObjectManager from obj \"" + container.GameObject.name + "\"");
                return;
            }

            // Spawned objects load through LoadObject, while objects already in the scene use
            // LoadSceneObjectHandler.
            saveObjectManager.LoadObject(p_register);
        }

        /// <summary>
        /// Runs after gameplay loading finishes and releases every rigidbody held kinematic during
        /// spawning. The list is then cleared, so later loads leave these bodies alone.
        /// </summary>
        private void ReleaseHeldBodies()
        {
            for (var i = 0; i < _heldBodies.Count; i++)
            {
                _heldBodies[i].isKinematic = false;
            }

            _heldBodies.Clear();
        }
    }
}
