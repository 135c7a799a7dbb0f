// Stand-in for the maker's licence registration. There is no licence server here, so no
// application is ever licensed: the answer is always no.
namespace SdlUtils
{
    public static class Registration
    {
        public static bool MayExecuteApp(int pAppID)
        {
            return false;
        }
    }
}
