/*
 * Save element type asset for ushort values; the inspector value wraps the serialized _default and
 * is built anew on each access.
 */
using System;
using ElleLia.Core.Save.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[CreateAssetMenu(menuName = "Definitions/Save/Custom Save Types/Ushort")]
	public class UshortSaveTypeSO : SaveElementTypeDefinitionSO
	{
		[SerializeField] private ushort _default;

		public override Type Type => typeof(ushort);

		public override TypeInspectorValue InspectorValue => new TypeInspectorValue<ushort>(_default);
	}
}
