// Stand-in for Odin Inspector (Sirenix): the editor attributes the save module carries, its search
// interface, and the two helpers it calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sirenix.OdinInspector
{
    public class ListDrawerSettingsAttribute : Attribute
    {
        public int NumberOfItemsPerPage;
        public bool Expanded;
    }

    public class OnStateUpdateAttribute : Attribute
    {
        public OnStateUpdateAttribute(string p_action)
        {
        }
    }

    public class PreviewFieldAttribute : Attribute
    {
        public PreviewFieldAttribute(float p_height)
        {
        }
    }

    public class AssetSelectorAttribute : Attribute
    {
        public bool ExcludeExistingValuesInList;
    }

    public class DisplayAsStringAttribute : Attribute
    {
        public DisplayAsStringAttribute(bool p_overflow)
        {
        }
    }

    public interface ISearchFilterable
    {
        bool IsMatch(string p_searchString);
    }
}

namespace Sirenix.Utilities
{
    public static class Extensions
    {
        /// <summary>A C#-like name, generic arguments included.</summary>
        public static string GetNiceName(this Type p_type) =>
            !p_type.IsGenericType
                ? p_type.Name
                : $"{p_type.Name.Substring(0, p_type.Name.IndexOf('`'))}<{string.Join(", ", p_type.GetGenericArguments().Select(GetNiceName))}>";

        public static void AddRange<T>(this HashSet<T> p_set, IEnumerable<T> p_items)
        {
            foreach (var item in p_items)
            {
                p_set.Add(item);
            }
        }
    }
}
