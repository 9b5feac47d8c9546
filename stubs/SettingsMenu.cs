// Stand-in for the two settings-menu mods that LangHost.RefreshMenu finds by name: an open mod menu that
// can be closed and built again. They count what was done to them; nothing is drawn.
namespace MenuLib
{
    public static class MenuAPI
    {
        public static int PagesClosed;
        public static void CloseAllPagesAddedOnTop()
        {
            PagesClosed++;
            REPOConfig.ConfigMenu.hasPopupMenuOpened = false;
        }
    }
}

namespace REPOConfig
{
    public static class ConfigMenu
    {
        public static bool hasPopupMenuOpened;
        public static int Built;
        public static void CreateModMenu()
        {
            Built++;
            hasPopupMenuOpened = true;
        }
    }
}
