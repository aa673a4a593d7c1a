/*
 * Save element type asset registering StatModifiersReference as a savable type, created from the
 * editor menu, with no default inspector value.
 */
using System;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Statistics.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[CreateAssetMenu(menuName = "Definitions/Save/Custom Save Types/Stat Modifiers Reference")]
	public class StatModifiersReferenceSaveTypeSO : SaveElementTypeDefinitionSO
	{
		public override Type Type => typeof(StatModifiersReference);
		public override TypeInspectorValue InspectorValue => new NoneTypeInspectorValue();
	}
}
