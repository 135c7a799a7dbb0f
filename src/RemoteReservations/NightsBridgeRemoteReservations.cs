using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;
using SdlUtils.Structs;

namespace StandalonePOS.RemoteReservations
{
    /// <summary>
    /// Reservation, account and room names for a printout after closing to an account.
    /// </summary>
    public class PrintDetails
       {
           public Int32 ReservationID;
           public String AccName;
           public String RoomName;
       }
    public class NightsBridgeRemoteReservations : IRemoteReservations
    {
        public RemoteResTypeEnum SystemType
        {
            get { return RemoteResTypeEnum.NightsBridge; }
        }

        /// <summary>
        /// return true if the venue has Remote Res is installed and active
        /// </summary>
        /// <returns>true/false</returns>
        public bool IsActive()
        {
            // Active only when the venue has a NightsBridgeBBID.
            if (string.IsNullOrEmpty(SdlCache.ActiveVenue.NightsBridgeBBID))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns True/false depending on whether 
        /// we can use the remote Res connection
        /// </summary>
        /// <returns>true/false</returns>
        public bool CanAccessServer()
        {
            var nbrPosApi = new NightsBridgePosAPI();
            return nbrPosApi.IsOnline();
        }

        /// <summary>
        /// Gets the In House Guests from NightsBridge and returns them as the object Type supplied
        /// </summary>
        public List<T> GetInHouseGuests<T>()
        {
            // Returns null, not an empty list, when the server cannot be reached.
            if (!CanAccessServer()) return null;

            // Each call builds a fresh API object.
            var remoteResInHouseGuests = new NightsBridgePosAPI().GetInHouseReservations();

            // If T does not match the list type returned by the API, the as-cast gives null and
            // Cast throws.
            return ((object)remoteResInHouseGuests as List<T>).Cast<T>().ToList();
        }

        public void ViewAccounts()
        {
            // Accounts are not supported for this system; calling this always throws.
            throw new NotImplementedException("NightsBridge Remote Res Does not implement accounts");
        }

        public bool CloseToAccount(SdhPosTab pPosTab, out PrintDetails pPrintDetails, ref ReserTagInfo pReserTag)
        {
            // The out parameter must be assigned before the throw for the method to compile.
            pPrintDetails = null;
            throw new NotImplementedException("NightsBridge Remote Res Does not implement accounts");
        }

        public bool ReverseBatch(ref SdhPosTab pPosTab)
        {
            // Callers must check SystemType or expect this exception, since the interface requires
            // the method.
            throw new NotImplementedException("NightsBridge Remote Res Does not implement Reverse Batch");
        }
    }
}
