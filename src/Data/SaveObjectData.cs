/*
 * Serializable per-object save settings edited in the inspector: a priority, a flag to skip
 * saving, a flag to skip treatment as a scene object, a prefab GUID string, and child GameObjects
 * paired with string IDs. Each value is exposed read-only, and SubObjects returns the list
 * instance itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[Serializable]
	public class SaveObjectData
	{
		[Serializable]
		public class SubObject
		{
			[SerializeField] public GameObject GameObject;
			[SerializeField] public string ID;
		}

		[SerializeField]
		private SaveObjectPriority _priority;

		internal SaveObjectPriority Priority => _priority;

		[SerializeField] private bool _dontSave = false;
		public bool DontSave => _dontSave;
		[SerializeField] private bool _ignoreAsSceneObject;
		public bool IgnoreAsSceneObject => _ignoreAsSceneObject;
		
		[SerializeField] private string _prefabGUID;
		public string PrefabGUID => _prefabGUID;
		
		[SerializeField] private List<SubObject> _subObjects;
		public List<SubObject> SubObjects => _subObjects;
	}

	internal enum SaveObjectPriority
	{
		NORMAL,
		CONSTRUCTION,
		SETTLER
	}
}
