/*
 * Save element type asset that lets System.Type values be saved; it provides no default inspector
 * value.
 */
using System;
using ElleLia.Core.Save.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[CreateAssetMenu(menuName = "Definitions/Save/Custom Save Types/Type")]
	public class TypeSaveTypeSO : SaveElementTypeDefinitionSO
	{
		public override Type Type => typeof(Type);
		public override TypeInspectorValue InspectorValue => new NoneTypeInspectorValue();
	}
}
