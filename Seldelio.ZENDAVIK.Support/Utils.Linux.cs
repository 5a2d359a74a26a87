using System.Linq;

namespace Seldelio.ZENDAVIK.Support
{
    public static partial class Utils
    {
        /// <summary>
        /// Path handling for paths on the device, which always use '/' whatever the host.
        /// </summary>
        public static class Linux
        {
            /// <summary>
            /// Joins the non-empty parts with single '/' separators.
            /// </summary>
            public static string PathCombine(params string[] parts)
            {
                string result = string.Empty;
                foreach (string part in parts.Where(p => !string.IsNullOrEmpty(p)))
                {
                    if (result.Length == 0)
                    {
                        result = part;
                    }
                    else
                    {
                        result = result.TrimEnd('/') + "/" + part.TrimStart('/');
                    }
                }
                return result;
            }

            /// <summary>
            /// The part of path before its last '/', or an empty string when there is none.
            /// </summary>
            public static string GetDirectoryName(string path)
            {
                int index = path.LastIndexOf('/');
                return index < 0 ? string.Empty : path.Substring(0, index);
            }

            /// <summary>
            /// The part of path after its last '/'.
            /// </summary>
            public static string GetFileName(string path)
            {
                return path.Substring(path.LastIndexOf('/') + 1);
            }
        }
    }
}
