/*
 * Saves and restores one scene object's state through a tree of registers. The object's own
 * register holds five slots: its prefab GUID, its scene ID, the runtime register of its container,
 * the runtime registers of its savable managers, and the runtime registers of its nested
 * sub-objects. Saving fills these slots and subscribes callbacks that later write each child
 * register. Loading reads the same slots back and subscribes load callbacks on the listed child
 * registers. Nested sub-objects are collected at construction from the object's data. Their own
 * SaveObjectManager is blocked from saving alone, so they are saved and loaded only through their
 * parent, under their string ID.
 */
using System;
using System.Collections.Generic;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Logic;
using ElleLia.VF.Save.Data;
using ElleLia.VF.Save.Logic;
using ElleLia.Core.Identification.Logic;
using UnityEngine;
using System.Linq;
using Sirenix.Utilities;

namespace ElleLia.VF.Save.Logic
{
    public class SaveObjectManager : LogicManager<IObjectContainer>, ISaveObjectManager
    {
        public SaveObjectData Data => _data;
        
        /// <summary>
        /// Every sub-object's runtime register is created from this definition ID. The sub-object
        /// then fills only slots 2 to 4 through SaveObject.
        /// </summary>
        public const string SAVE_REGISTER_ID = "d1fd362d-c2f2-4d09-a873-d55c55b34f03";
        
        private readonly SaveObjectData _data;
        
        private readonly SaveProjectManager _saveProjectManager;
        private readonly SaveSceneManager _saveSceneManager;
        private readonly IGuidSceneManager _guidSceneManager;
        
        /// <summary>
        /// Sub-object managers keyed by the ID given in the data's sub-object list. On load, this
        /// key links a saved sub-register back to a live object. Entries are added in the
        /// constructor or later, when a sub-object's container finishes installing.
        /// </summary>
        private readonly Dictionary<string, SaveObjectManager> _idToSubObject;
        
        /// <summary>
        /// When set, CanSaveObject and NeedToSaveObject both return false. Parents set it on their
        /// sub-objects so those are written only as part of the parent.
        /// </summary>
        private bool _blockSave;
        
        public SaveObjectManager(IObjectContainer p_container, SaveObjectData p_data) : base(p_container)
        {
            _data = p_data;
            _blockSave = false;
            
            _saveProjectManager = Container.Scene.Project.GetElement<SaveProjectManager>();
            _saveSceneManager = Container.Scene.GetElement<SaveSceneManager>();
            _guidSceneManager = Container.Scene.GetElement<IGuidSceneManager>();

            _idToSubObject = new Dictionary<string, SaveObjectManager>();
            
            // Sub-objects whose containers are not yet installed are added to the map later, from
            // their installer's event, so the map can grow after construction.
            AssignSubObjects();
        }
        
        public void DisposeElement()
        {
            _saveSceneManager.MarkSaveObjectAsDestroyed(this);
        }

        public void SetBlockSave(bool p_mode) => _blockSave = p_mode;
        
        public bool CanSaveObject()
        {
            if (_blockSave || _data.DontSave) return false;
            
            // Every savable manager must agree. With none attached, the object counts as savable.
            // For example, two managers where one returns false give false.
            var _savableManagers = Container.GetElements<ISavableObjectManager>(false);
            
            if (_savableManagers.Length > 0)
                return _savableManagers.All(manager => manager.CanSaveObject);

            return true;
        }
        
        public bool NeedToSaveObject()
        {
            if (_blockSave || _data.DontSave) return false;
            
            // Unlike CanSaveObject, one manager asking to be saved is enough. Two managers
            // returning false and true give true, and with none attached the result is true.
            var _savableManagers = Container.GetElements<ISavableObjectManager>(false);
            
            if (_savableManagers.Length > 0)
                return _savableManagers.Any(manager => manager.NeedObjectToBeSave());

            return true;
        }
        
        
        public void SaveSceneObjectHandler(ISaveRegisterController p_register)
        {
            // Clears runtime registers left on this register from an earlier save before new ones
            // are created below.
            p_register.RemoveAllRuntimeElements();
            
            var _saveObjectSceneGuid = _saveSceneManager.GetSaveObjectSceneID(this);
            
            // An object needs at least one of the two IDs to be found again at load. With neither,
            // the slots are left unwritten and nothing below runs.
            if (!_saveObjectSceneGuid.HasValue && string.IsNullOrEmpty(_data.PrefabGUID))
            {
                Debug.LogError($"Object \"{Container.GameObject.name}\" ({Container.GameObject.scene.path}) has no Prefab or Scene ID!");
                
                return;
            }

            p_register.SetValue(0, _data.PrefabGUID);
            // LoadSceneObjectHandler compares slot 1 as a string, so an object without a scene ID
            // stores an empty string here.
            p_register.SetValue(1, 
                _saveObjectSceneGuid.HasValue ? _saveObjectSceneGuid.Value.ToString() : "");
            
            
            SaveObject(p_register);
        }
        
        /// <summary>
        /// Shared by top-level objects and sub-objects. A sub-object's register receives only slots
        /// 2 to 4, which LoadObject reads back in the same order.
        /// </summary>
        public void SaveObject(ISaveRegisterController p_register)
        {
            p_register.SetValue(2, SaveContainer(p_register));
            p_register.SetValue(3, SaveManagers(p_register));
            p_register.SetValue(4, SaveSubObjects(p_register));
        }
        
        /// <summary>
        /// Creates a runtime register for the container from the definition its SaveRegisterID
        /// names and subscribes the container's Save to write it. Returns Guid.Empty when the
        /// definition is missing from the database, and that value is then stored in slot 2.
        /// </summary>
        private Guid SaveContainer(ISaveRegisterController p_register)
        {
            var _saveElementsDatabaseSo = _saveProjectManager.SaveElementsDatabase;
            var _container = (ObjectContainer)Container;

            // new Guid throws FormatException if SaveRegisterID is not a valid GUID string.
            if (!_saveElementsDatabaseSo.GuidToRegister.TryGetValue(new Guid(_container.SaveRegisterID), out var _register))
            {
                Debug.LogError($"Failed find save register definition by ID \"{_container.SaveRegisterID}\" from \"ObjectContainer\"");
                return Guid.Empty;
            }
                
            var _registerGuid = p_register.CreateRuntimeRegister(_register);
                
            p_register.SubscribeRuntimeRegisterSaveCallback(_registerGuid, _container.Save);
            
            return _registerGuid;
        }
        
        /// <summary>
        /// Creates one runtime register per container element that exposes a save register ID and a
        /// save method, in the order of Container.Elements. Returns their IDs for slot 3.
        /// </summary>
        private Guid[] SaveManagers(ISaveRegisterController p_register)
        {
            var _saveElementsDatabaseSo = _saveProjectManager.SaveElementsDatabase;
            var _registerIds = new List<Guid>();
            
            foreach (var _element in Container.Elements)
            {
                var _type = _element.GetType();
                var _saveRegisterID = Guid.Empty;
                Action<ISaveRegisterController> SaveFunc = null;

                // StatisticsObjectManager is tested first, so an element matching both cases is
                // saved through the statistics branch.
                switch (_element)
                {
                    case Core.Statistics.Logic.StatisticsObjectManager _statisticsObjectManager:
                        _saveRegisterID = new Guid(_statisticsObjectManager.SaveRegisterID);
                        SaveFunc = _statisticsObjectManager.Save;
                        break;
                    case ISavableObjectManager _savableObjectManager:
                        _saveRegisterID = new Guid(_savableObjectManager.SaveRegisterID);
                        SaveFunc = _savableObjectManager.Save;
                        break;
                }

                // Elements of other types, or with an empty register ID, get no register.
                if (_saveRegisterID == Guid.Empty || SaveFunc == null)
                    continue;

                if (!_saveElementsDatabaseSo.GuidToRegister.TryGetValue(_saveRegisterID, out var _register))
                {
                    Debug.LogError($"Failed find save register definition" +
                                   $" by ID \"{_saveRegisterID}\"" +
                                   $" from \"{_type.GetNiceName()}\"");
                    continue;
                }
                
                var _registerGuid = p_register.CreateRuntimeRegister(_register);
                
                _registerIds.Add(_registerGuid);
                
                // SaveFunc is declared inside the loop, so each closure keeps the save method of
                // its own element.
                p_register.SubscribeRuntimeRegisterSaveCallback(_registerGuid, register =>
                {
                    SaveFunc(register);
                });
            }

            return _registerIds.ToArray();
        }
        
        /// <summary>
        /// Creates one runtime register per sub-object under the parent's register and subscribes
        /// that sub-object's SaveObject to fill it. The returned map from sub-object ID to register
        /// ID goes to slot 4.
        /// </summary>
        private Dictionary<string, Guid> SaveSubObjects(ISaveRegisterController p_parentRegister)
        {
            var _subObjectToRegisterGuid = new Dictionary<string, Guid>();

            foreach (var _key_value in _idToSubObject)
            {
                var _subObjectRegisterGuid = p_parentRegister.CreateRuntimeRegister(SAVE_REGISTER_ID);
                
                _subObjectToRegisterGuid.Add(_key_value.Key, _subObjectRegisterGuid);
                
                p_parentRegister.SubscribeRuntimeRegisterSaveCallback(_subObjectRegisterGuid
                    , _key_value.Value.SaveObject);
            }

            return _subObjectToRegisterGuid;
        }
        
        
        /// <summary>
        /// Loads only when the scene ID stored in slot 1 equals this object's scene ID. Returns
        /// false when the object has no scene ID or the IDs differ, meaning the register belongs to
        /// another object.
        /// </summary>
        public bool LoadSceneObjectHandler(ILoadRegisterController p_register)
        {
            var _objectGuid = p_register.GetValue<string>(1);
            var _saveObjectSceneGuid = _saveSceneManager.GetSaveObjectSceneID(this);

            if (!_saveObjectSceneGuid.HasValue || _objectGuid != _saveObjectSceneGuid.Value.ToString()) return false;
            
            LoadObject(p_register);

            return true;
        }
        
        /// <summary>
        /// Mirrors SaveObject: slot 2 is the container register, slot 3 the manager registers, and
        /// slot 4 the sub-object map. Each is only subscribed here; the actual loading happens when
        /// the callbacks run.
        /// </summary>
        public void LoadObject(ILoadRegisterController p_register)
        {
            var _containerRegisterGuid = p_register.GetValue<Guid>(2);
            var _managerRegisterGuids = p_register.GetValue<Guid[]>(3);
            var _subObjectRegisters = p_register.GetValue<Dictionary<string, Guid>>(4);
            
            p_register.SubscribeRuntimeRegisterLoadCallback(_containerRegisterGuid, LoadContainerHandler);

            foreach (var _managerRegisterGuid in _managerRegisterGuids)
            {
                p_register.SubscribeRuntimeRegisterLoadCallback(_managerRegisterGuid, LoadManagerHandler);   
            }

            foreach (var _idToSubObjectRegisterGuid in _subObjectRegisters)
            {
                // Saved sub-object IDs with no matching live sub-object are skipped.
                if (_idToSubObject.TryGetValue(_idToSubObjectRegisterGuid.Key, out var _subObject))
                    p_register.SubscribeRuntimeRegisterLoadCallback(_idToSubObjectRegisterGuid.Value, _register =>
                    {
                        _subObject.LoadObject(_register);
                    });
            }
        }
        
        /// <summary>
        /// Removes the container from the GUID scene registry before loading and adds it back
        /// afterwards. This way the registry entry uses whatever Guid the container holds once its
        /// saved state is applied.
        /// </summary>
        private void LoadContainerHandler(ILoadRegisterController p_register)
        {
            var _container = (ObjectContainer)Container;

            _guidSceneManager.Remove(_container.Guid);
            _container.Load(p_register);
            _guidSceneManager.Add(_container.Guid, _container);
        }
        
        /// <summary>
        /// Called once for each manager register. Finds the element whose save register ID equals
        /// the ID the database gives for this register's definition, loads only that element and
        /// stops. If no element matches, nothing is loaded.
        /// </summary>
        private void LoadManagerHandler(ILoadRegisterController p_register)
        {
            var _saveElementsDatabaseSo = _saveProjectManager.SaveElementsDatabase;
            
            foreach (var _element in Container.Elements)
            {
                var _saveRegisterID = Guid.Empty;
                Action<ILoadRegisterController> LoadFunc = null;

                switch (_element)
                {
                    // Uses the same case order as SaveManagers, so an element resolves to the same
                    // register ID on both paths.
                    case Core.Statistics.Logic.StatisticsObjectManager _statisticsObjectManager:
                        _saveRegisterID = new Guid(_statisticsObjectManager.SaveRegisterID);
                        LoadFunc = _statisticsObjectManager.Load;
                        break;
                    case ISavableObjectManager _savableObjectManager:
                        _saveRegisterID = new Guid(_savableObjectManager.SaveRegisterID);
                        LoadFunc = _savableObjectManager.Load;
                        break;
                }

                if (_saveRegisterID == Guid.Empty || LoadFunc == null)
                    continue;

                if (!_saveElementsDatabaseSo.RegisterToGuid.TryGetValue(p_register.Definition, out var _registerGuid))
                {
                    Debug.LogError($"Failed find save register ID by Definition \"{p_register.Definition.name}\"");
                    continue;
                }
                
                if (_saveRegisterID == _registerGuid)
                {
                    LoadFunc(p_register);
                    return;
                }
            }
        }

        /// <summary>
        /// Sub-object entries whose GameObject has no ObjectInstaller are skipped silently.
        /// </summary>
        private void AssignSubObjects()
        {
            foreach (var _subObject in _data.SubObjects)
            {
                var _id = _subObject.ID;
                var _installer = _subObject.GameObject.GetComponent<ObjectInstaller>();

                if (_installer == null) continue;
                
                AssignObjectInstaller(_installer, _id);
            }
        }
        
        /// <summary>
        /// Attaches at once when the installer already has a container. Otherwise it waits for
        /// OnContainerInstalled, so the sub-object is added only after its container exists.
        /// </summary>
        private void AssignObjectInstaller(ObjectInstaller p_installer, string p_id)
        {
            if (p_installer.ObjectContainer != null)
            {
                AssignSubObjectManager((ObjectContainer)p_installer.ObjectContainer, p_id);
            }
            else
            {
                p_installer.OnContainerInstalled += _ =>
                {
                    var _container = (ObjectContainer)p_installer.ObjectContainer;
                    AssignSubObjectManager(_container, p_id);
                };
            }
        }
        
        /// <summary>
        /// Blocks the sub-object from saving alone and maps it by ID. Dictionary.Add throws if two
        /// sub-objects share an ID. A container without a SaveObjectManager is logged and left out.
        /// </summary>
        private void AssignSubObjectManager(ObjectContainer p_container, string p_id)
        {
            var _saveObjectManager = p_container.GetElement<SaveObjectManager>(false);
            
            if (_saveObjectManager == null)
            {
                Debug.LogError($"Failed to get object manager from \"{p_container.GameObject.name}\"");
                return;
            }
            
            _saveObjectManager.SetBlockSave(true);
            _idToSubObject.Add(p_id, _saveObjectManager);
        }
    }
}
