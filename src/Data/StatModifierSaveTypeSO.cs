/*
 * Save element type asset that registers StatisticModifier as a savable type, with no default
 * inspector value.
 */
using System;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Statistics.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[CreateAssetMenu(menuName = "Definitions/Save/Custom Save Types/Stat Modifier")]
	public class StatModifierSaveTypeSO : SaveElementTypeDefinitionSO
	{
		public override Type Type => typeof(StatisticModifier);
		public override TypeInspectorValue InspectorValue => new NoneTypeInspectorValue();
	}
}
