/*
 * Save element type asset that registers InspectorStatsModifiers as a savable type; it is created
 * from the editor menu and gives no default inspector value.
 */
using System;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Statistics.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[CreateAssetMenu(menuName = "Definitions/Save/Custom Save Types/Inspector Stats Modifiers")]
	public class InspectorStatsModifiersSaveTypeSO : SaveElementTypeDefinitionSO
	{
		public override Type Type => typeof(InspectorStatsModifiers);
		public override TypeInspectorValue InspectorValue => new NoneTypeInspectorValue();
	}
}
