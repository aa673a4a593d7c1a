/*
 * Scene-level save manager contract exposing the scene's GUID manager, subscription of save and
 * load callbacks for element references, and a setter for the autosave interval in seconds.
 */
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Identification.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;

namespace ElleLia.VF.Save.Logic
{
	public interface ISaveSceneManager : ILogicManager<ISceneContainer>
	{
		IGuidSceneManager GuidSceneManager { get; }

		void SubscribeRegister(SaveContainerElementRef p_ref, SaveController.SaveCallback p_saveCallback,
			SaveController.LoadCallback p_loadCallback);

		void UnsubscribeRegister(SaveContainerElementRef p_ref, SaveController.SaveCallback p_saveCallback,
			SaveController.LoadCallback p_loadCallback);

		void SetAutosaveTime(int p_seconds);
	}
}
