/*
 * Installer that creates a SavePlayerManager for its container, passing in the serialized save
 * reference asset.
 */
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Logic
{
    public class SavePlayerInstaller : ObjectContainerInstaller
    {
        [SerializeField] private SaveContainerElementRefSO _saveRef;
        
        
        public override void Install()
        {
            new SavePlayerManager(Container, _saveRef);
        }
    }
}
