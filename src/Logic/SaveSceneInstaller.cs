/*
 * Binds ISaveSceneManager to one SaveSceneManager instance, handing it the serialized scene-object
 * and destroyed-object save references plus the autosave notification text and icon as constructor
 * arguments.
 */
using ElleLia.Core.Save.Data;
using UnityEngine;
using UnityEngine.Localization;
using Zenject;

namespace ElleLia.VF.Save.Logic
{
    [CreateAssetMenu(menuName = "Installers/Save/Scene Installer")]
    public class SaveSceneInstaller : ScriptableObjectInstaller
    {
        [SerializeField] private SaveContainerElementRefSO _sceneObjectsReference;
        [SerializeField] private SaveContainerElementRefSO _destroyedObjectsReference;
        [SerializeField] LocalizedString _autosavingNotification;
        [SerializeField] Sprite _autosavingIcon;
        
        public override void InstallBindings()
        {
            // NonLazy creates the manager when bindings install, not at first injection.
            Container.Bind<ISaveSceneManager>().To<SaveSceneManager>().AsSingle()
                .WithArguments(_sceneObjectsReference, _destroyedObjectsReference, _autosavingNotification, _autosavingIcon)
                .NonLazy();
        }
    }
}
