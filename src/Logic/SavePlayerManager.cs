/*
 * Saves and loads a player container and its savable managers through a register that the scene
 * save manager calls back. While the element is initialized, Save and Load are subscribed for the
 * referenced register, and disposing unsubscribes the same pair. Save writes the container's
 * runtime register ID into slot 0 and the managers' runtime register IDs into slot 1, subscribing
 * a callback for each child register. Load reads those slots and subscribes load callbacks that
 * hand each child register to the container or to the manager it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;
using ElleLia.Core.Statistics.Logic;
using ElleLia.VF.Save.Logic;
using Sirenix.Utilities;
using UnityEngine;

namespace ElleLia.VF.Save.Logic
{
    public class SavePlayerManager : LogicManager<IObjectContainer>, ISavePlayerManager
    {
        private readonly SaveContainerElementRef _saveRef;

        private readonly SaveProjectManager _saveProjectManager;
        private readonly SaveSceneManager _saveSceneManager;
        
        public SavePlayerManager(IObjectContainer p_container, SaveContainerElementRefSO p_saveRef) 
            : base(p_container)
        {
            _saveRef = p_saveRef;
            
            _saveProjectManager = Container.Scene.Project.GetElement<SaveProjectManager>();
            _saveSceneManager = Container.Scene.GetElement<SaveSceneManager>();
        }
        
        public void InitializeElement()
        {
            // DisposeElement passes the same method groups. Delegates built from the same method
            // and target compare equal, so the unsubscription matches this subscription.
            _saveSceneManager.SubscribeRegister(_saveRef, Save, Load);
        }
        
        public void DisposeElement()
        {
            _saveSceneManager.UnsubscribeRegister(_saveRef, Save, Load);
        }

        private void Save(ISaveRegisterController p_register)
        {
            // Clears runtime registers left from an earlier save before new ones are created.
            p_register.RemoveAllRuntimeElements();
            
            var _saveElementsDatabaseSo = _saveProjectManager.SaveElementsDatabase;
            var _container = (ObjectContainer)Container;

            // If the container's definition is missing, this stays Guid.Empty and is still written
            // to slot 0. Managers are saved either way.
            var _containerRegisterId = Guid.Empty;
            var _managersRegisterIds = new List<Guid>();

            if (!_saveElementsDatabaseSo.GuidToRegister.TryGetValue(
                    new Guid(_container.SaveRegisterID), out var _register))
            {
                Debug.LogError($"Failed find save register definition by ID \"{_container.SaveRegisterID}\"" +
                               $" from \"ObjectContainer\"");
            }
            else
            {
                _containerRegisterId = p_register.CreateRuntimeRegister(_register);
                
                p_register.SubscribeRuntimeRegisterSaveCallback(_containerRegisterId, register =>
                {
                    _container.Save(register);
                });
            }

            foreach (var _element in Container.Elements)
            {
                var _type = _element.GetType();
                var _saveRegisterID = Guid.Empty;
                Action<ISaveRegisterController> SaveFunc = null;

                // StatisticsObjectManager is tested first, so an element fitting both cases is
                // saved through the statistics branch. Other elements, or those with an empty
                // register ID, are skipped below.
                switch (_element)
                {
                    case StatisticsObjectManager _statisticsObjectManager:
                        _saveRegisterID = new Guid(_statisticsObjectManager.SaveRegisterID);
                        SaveFunc = _statisticsObjectManager.Save;
                        break;
                    case ISavableObjectManager _savableObjectManager:
                        _saveRegisterID = new Guid(_savableObjectManager.SaveRegisterID);
                        SaveFunc = _savableObjectManager.Save;
                        break;
                }

                if (_saveRegisterID == Guid.Empty || SaveFunc == null)
                    continue;

                // Reuses the _register variable from the container lookup, overwriting it for each
                // element.
                if (!_saveElementsDatabaseSo.GuidToRegister.TryGetValue(_saveRegisterID, out _register))
                {
                    Debug.LogError($"Failed find save register definition" +
                                   $" by ID \"{_saveRegisterID}\"" +
                                   $" from \"{_type.GetNiceName()}\"");
                    continue;
                }
                
                var _registerGuid = p_register.CreateRuntimeRegister(_register);
                
                _managersRegisterIds.Add(_registerGuid);
                
                // SaveFunc is declared inside the loop, so each closure calls its own element's
                // save method.
                p_register.SubscribeRuntimeRegisterSaveCallback(_registerGuid, register =>
                {
                    SaveFunc(register);
                });
            }
            
            // Slots are written after all child registers exist. Load reads slot 0 as a Guid and
            // slot 1 as a Guid array.
            p_register.SetValue(0, _containerRegisterId);
            p_register.SetValue(1, _managersRegisterIds.ToArray());
        }

        /// <summary>
        /// Only subscribes callbacks; the container and managers load when those callbacks run.
        /// </summary>
        private void Load(ILoadRegisterController p_register)
        {
            var _containerRegisterGuid = p_register.GetValue<Guid>(0);
            var _managerRegisterGuids = p_register.GetValue<Guid[]>(1);
            
            p_register.SubscribeRuntimeRegisterLoadCallback(_containerRegisterGuid
                , LoadContainerHandler);

            foreach (var _managerRegisterGuid in _managerRegisterGuids)
            {
                p_register.SubscribeRuntimeRegisterLoadCallback(_managerRegisterGuid
                    , LoadManagerHandler);   
            }
        }
        
        /// <summary>
        /// Unlike SaveObjectManager's container handler, this does not update the GUID scene
        /// registry around the load.
        /// </summary>
        private void LoadContainerHandler(ILoadRegisterController p_register)
        {
            var _container = (ObjectContainer)Container;
            
            _container.Load(p_register);
        }
        
        /// <summary>
        /// Called once per manager register. Looks up the register ID the database holds for this
        /// register's definition, loads only the first element with that ID and returns. With no
        /// match, nothing is loaded.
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
                    case StatisticsObjectManager _statisticsObjectManager:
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
    }
}
