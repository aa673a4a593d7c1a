/*
 * Zenject installer asset that binds SaveProjectManager as the single ISaveProjectManager, built
 * with the four serialized assets as constructor arguments.
 */
using ElleLia.Core.Save.Data;
using UnityEngine;
using Zenject;

namespace ElleLia.VF.Save.Logic
{
    [CreateAssetMenu(menuName = "Installers/Save/Project Installer")]
    public class SaveProjectInstaller : ScriptableObjectInstaller
    {
        [SerializeField] private SaveElementsDatabaseSO _elementsDatabase;
        [SerializeField] private SavePrefabsDatabaseSO _prefabsDatabase;
        [SerializeField] private SaveFileDefinitionSO _fileDefinition;
        [SerializeField] private SaveContainerElementRefSO _saveSlotReference;
        
        
        public override void InstallBindings()
        {
            // NonLazy creates the manager during installation instead of on first request.
            Container.Bind<ISaveProjectManager>()
                .To<SaveProjectManager>()
                .AsSingle()
                .WithArguments(_elementsDatabase, _prefabsDatabase, _fileDefinition, _saveSlotReference)
                .NonLazy();
            
            // FromResolve reuses the bound ISaveProjectManager instance, so Zenject ticks the same
            // singleton rather than a second one.
            Container.Bind<ITickable>().To<ISaveProjectManager>().FromResolve();
        }
    }
}
