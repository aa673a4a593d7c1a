/*
 * Contract for something that exposes an object's save settings and its GameObject.
 */
using ElleLia.VF.Save.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Logic
{
	internal interface ISaveObjectInstaller
	{
		SaveObjectData Data { get; }
		GameObject GameObject { get; }
	}
}
