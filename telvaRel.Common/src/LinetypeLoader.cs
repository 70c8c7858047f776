/*
 * Returns null when GetLinetypeNames gives a null or empty list; otherwise passes the names, a
 * title and currentLinetype to FormsHelper.GetSelectedItemFromList and returns its result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace telvaRel.Common
{
    public static partial class LinetypeLoader
    {
        public static string PromptUserToSelectLinetype(string currentLinetype = null)
        {
            var linetypeNames = GetLinetypeNames();
            if (linetypeNames == null || linetypeNames.Count == 0)
            {
                return null;
            }

            return FormsHelper.GetSelectedItemFromList(linetypeNames, "Select a Linetype", currentLinetype);
        }
    }
}
