// Stand-in for Silverlight's System.Windows.Browser: the script markers and the page's registry of
// scriptable objects.
using System.Collections.Generic;

namespace System.Windows.Browser
{
    /// <summary>
    /// Marks a type whose public members page script may use; a marker only.
    /// </summary>
    public sealed class ScriptableTypeAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a member that page script may use; a marker only.
    /// </summary>
    public sealed class ScriptableMemberAttribute : Attribute
    {
    }

    public static class HtmlPage
    {
        /// <summary>
        /// The registered objects by the name page script uses; PluginHost reads them.
        /// </summary>
        internal static readonly Dictionary<string, object> ScriptableObjects = new Dictionary<string, object>();

        public static void RegisterScriptableObject(string scriptKey, object instance)
        {
            ScriptableObjects[scriptKey] = instance;
        }
    }
}
