/*
 * Scene component, active in edit mode as well as play mode, that stores GameObject and
 * GUID-string pairs and turns them into a dictionary keyed by GameObject on first access.
 */
using System;
using System.Collections.Generic;
using ElleLia.VF.Save.Logic;
using UnityEngine;

namespace ElleLia.VF.Save.Data
{
	[ExecuteAlways]
	public class SaveSceneObjectsDatabase : MonoBehaviour
	{
		[Serializable]
		private class ObjectData
		{
			public GameObject GameObject;
			public string Guid;
		}

		[SerializeField] private List<ObjectData> _objects = new List<ObjectData>();
		private Dictionary<GameObject, Guid> _objectToGuid;

		public Dictionary<GameObject, Guid> ObjectToGuid
		{
			get
			{
				_objectToGuid ??= CacheObjects();
				return _objectToGuid;
			}
		}

		private Dictionary<GameObject, Guid> CacheObjects()
		{
			var cache = new Dictionary<GameObject, Guid>();

			// Null objects are skipped, a repeated object keeps its last GUID, and a malformed
			// GUID string makes the Guid constructor throw; the cache is built once, so later list
			// edits are not reflected.
			foreach (var data in _objects)
			{
				if (data.GameObject != null)
				{
					cache[data.GameObject] = new Guid(data.Guid);
				}
			}

			return cache;
		}
	}
}
