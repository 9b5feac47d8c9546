// Stand-in for the Unity Localization package's Locale and LocalizedString, as the game's assets hold them.
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public sealed class Locale : ScriptableObject
    {
        public Locale(string code) { Code = code; }
        public string Code { get; }
    }

    public sealed class LocalizedString
    {
        public Locale LocaleOverride { get; set; }
        internal readonly Dictionary<string, string> Entries = new Dictionary<string, string>();
    }
}
