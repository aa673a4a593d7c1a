/*
 * Object-level save manager contract: saving and loading scene objects and single objects through
 * register controllers, plus a switch that blocks saving.
 */
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Logic;
using ElleLia.VF.Save.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Logic
{
	public interface ISaveObjectManager : ILogicManager<IObjectContainer>
	{
		void SetBlockSave(bool p_mode);
		void SaveSceneObjectHandler(ISaveRegisterController p_register);
		void SaveObject(ISaveRegisterController p_register);
		bool LoadSceneObjectHandler(ILoadRegisterController p_register);
		void LoadObject(ILoadRegisterController p_register);
	}
}
