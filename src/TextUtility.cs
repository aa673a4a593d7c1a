using System.Linq;

namespace ElleLia.VF.Save
{
    public static class TextUtility
    {
        /// <summary>
        /// Keeps letters, digits and underscores, so the text can be used as a file name.
        /// </summary>
        public static string RemoveSpecialCharacters(string p_text) =>
            new string(p_text.Where(x => char.IsLetterOrDigit(x) || x == '_').ToArray());
    }
}
