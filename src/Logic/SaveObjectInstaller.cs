/*
 * Builds the save part of an object's container: Install creates a SaveObjectManager for the
 * container already set on this installer, passing the serialized save settings, which are also
 * exposed with the component's GameObject.
 */
using ElleLia.Core.Architecture.Logic;
using ElleLia.VF.Save.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Logic
{
    public class SaveObjectInstaller : ObjectContainerInstaller, ISaveObjectInstaller
    {
        [SerializeField] private SaveObjectData _data;

        public SaveObjectData Data => _data;
        public GameObject GameObject => gameObject;

        public override void Install()
        {
            new SaveObjectManager(Container, _data);
        }
    }
}
