/*
 * Chooses the remote reservation backend on each call: a non-empty NightsBridgeBBID on the active
 * venue gives NightsBridge, while a null or empty one falls back to Semper.
 */
using SdlUtils;

namespace StandalonePOS.RemoteReservations
{
    public class RemoteReservationsWrapper
    {
        public static IRemoteReservations GetRemoteReservations()
        {
            IRemoteReservations remoteRes = null;
            if (!string.IsNullOrEmpty(SdlCache.ActiveVenue.NightsBridgeBBID))
            {
                remoteRes = new NightsBridgeRemoteReservations();
            }
            else
            {
                remoteRes = new SemperRemoteReservations();
            }
            return remoteRes;
        }
    }
}
