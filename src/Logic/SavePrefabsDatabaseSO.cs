/*
 * Asset that maps string GUIDs to prefab GameObjects for the save system. The serialized element
 * list is the stored form. The lookup dictionary is not serialized and is rebuilt from the list
 * after each deserialization, and RegisterObject updates both so they stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElleLia.Core.Save.Data;
using Sirenix.OdinInspector;
using UnityEngine;

namespace ElleLia.VF.Save.Logic
{
    [CreateAssetMenu(menuName = "Databases/Save/Prefabs Database")]
    public class SavePrefabsDatabaseSO : ScriptableObject, ISerializationCallbackReceiver
    {
        [SerializeField, ListDrawerSettings(NumberOfItemsPerPage = 20) , OnStateUpdate("@$property.State.Expanded = true")] 
        private List<Element> _elements = new List<Element>();
        [SerializeField, ListDrawerSettings(Expanded = true)]
        private List<GameObject> _ignoringElements = new List<GameObject>();
        
        /// <summary>
        /// Rebuilt in OnAfterDeserialize, since Unity does not serialize Dictionary fields.
        /// </summary>
        private Dictionary<string, GameObject> _guidPrefabMap = new Dictionary<string, GameObject>();

        public void OnBeforeSerialize()
        {
            
        }

        public void OnAfterDeserialize()
        {
            _guidPrefabMap.Clear();
            
            // Entries with no prefab or an empty GUID are skipped. If two entries share a GUID,
            // the later one wins.
            for (int _i = 0; _i < _elements.Count; _i++)
            {
                if (_elements[_i].Prefab == null || string.IsNullOrEmpty(_elements[_i].GUID))
                {
                    continue;
                }
                
                _guidPrefabMap[_elements[_i].GUID] = _elements[_i].Prefab;
            }
        }
        
        /// <summary>
        /// Performs a linear scan over the dictionary's values.
        /// </summary>
        public bool ContainsPrefab(GameObject p_gameObject) =>
            _guidPrefabMap.ContainsValue(p_gameObject);

        /// <summary>
        /// Replaces the first existing entry for the same prefab and drops its old GUID from the
        /// map, then adds the new pair. Re-registering a prefab under a new GUID therefore leaves a
        /// single entry.
        /// </summary>
        public void RegisterObject(GameObject p_gameObject, string p_guid)
        {
            var _elementInSet = _elements.FirstOrDefault(x => x.Prefab == p_gameObject);

            if (_elementInSet != null)
            {
                _elements.Remove(_elementInSet);
                _guidPrefabMap.Remove(_elementInSet.GUID);
            }

            _guidPrefabMap[p_guid] = p_gameObject;
            
            _elements.Add(new Element() { Prefab = p_gameObject, GUID = p_guid });
        }

        /// <summary>
        /// Null is mapped to an empty string because Dictionary throws on a null key. An unknown ID
        /// returns null.
        /// </summary>
        public GameObject GetPrefabByID(string p_guid) 
            => _guidPrefabMap.GetValueOrDefault(p_guid ?? string.Empty);

        private void RemoveFromElements(Element p_element)
        {
        }

        private void RemoveFromElementsIndex(int p_index)
        {
            
        }

        [Serializable]
        private class Element : ISearchFilterable
        {
            [SerializeField, PreviewField(75), AssetSelector(ExcludeExistingValuesInList = true)] 
            public GameObject Prefab;
            [SerializeField, DisplayAsString(false)]
            public string GUID;

            /// <summary>
            /// Case-insensitive substring match against the GUID or the prefab name, used by the
            /// inspector list search. Entries without a prefab never match.
            /// </summary>
            public bool IsMatch(string p_searchString)
            {
                var _searchString = p_searchString.ToLower();

                if (Prefab == null)
                    return false;
                
                return GUID.ToLower().Contains(_searchString) || Prefab.name.ToLower().Contains(_searchString);
            }
        }
    }
}
