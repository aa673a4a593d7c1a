using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;

namespace ElleLia.VF.Save.Logic
{
	/// <summary>
	/// Saves and loads the player under its own scene register.
	/// </summary>
	public interface ISavePlayerManager : ILogicManager<IObjectContainer>
	{
	}
}
