/*
 * Save element type asset that registers InspectorExhaustibleStatisticReference as a savable type,
 * made from the editor's create menu, with no default inspector value.
 */
using System;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Statistics.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[CreateAssetMenu(menuName = "Definitions/Save/Custom Save Types/Inspector Ex Stat Reference")]
	public class InspectorExStatReferenceSaveTypeSO : SaveElementTypeDefinitionSO
	{
		public override Type Type => typeof(InspectorExhaustibleStatisticReference);
		public override TypeInspectorValue InspectorValue => new NoneTypeInspectorValue();
	}
}
