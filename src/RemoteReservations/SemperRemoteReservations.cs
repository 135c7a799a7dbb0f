using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;
using SdlUtils.Structs;

namespace StandalonePOS.RemoteReservations
{
    public class SemperRemoteReservations : IRemoteReservations
    {
        public RemoteResTypeEnum SystemType
        {
            get { return RemoteResTypeEnum.Semper; }
        }

        /// <summary>
        /// return true if the venue has Remote Res is installed and active
        /// </summary>
        /// <returns>true/false</returns>
        public bool IsActive()
        {
            // Active only when both a host and a positive port are set for the venue.
            var host = SdlCache.ActiveVenue.POSRemoteRes.IPAddressString;
            if (String.IsNullOrEmpty(host))
            {
                return false;
            }
            var port = SdlCache.ActiveVenue.POSRemoteRes.IPPort;

            if (port <= 0)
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
            // Each call builds a new socket API object; no connection is kept between calls.
            var ps = new PosSocketAPI();
            return ps.CanBeUsed;
        }

        /// <summary>
        /// Gets the In House Guests from Semper and returns them as the object Type supplied
        /// </summary>
        public List<T> GetInHouseGuests<T>()
        {
            // Returns null when the server is unavailable.
            if(!CanAccessServer()) return null;

            var remoteResInHouseGuests = new List<POSRemoteResInHouseGuests>();
            var ps = new PosSocketAPI();

            // Checked again because the first check used a separate API object; if this one fails,
            // an empty list is returned.
            if (ps.CanBeUsed)
            {
                remoteResInHouseGuests = ps.GetInHouseGuests();
            }
            // T must match POSRemoteResInHouseGuests, otherwise the as-cast gives null and Cast
            // throws.
            return ((object)remoteResInHouseGuests as List<T>).Cast<T>().ToList();
        }

        /// <summary>
        /// Gets the Accounts from Semper and returns them as the object Type supplied
        /// </summary>
        public List<T> GetRemoteAccounts<T>()
        {
            // Same pattern as GetInHouseGuests: null when unreachable, empty list if the second
            // check fails.
            if (!CanAccessServer()) return null;

            var remoteResAccounts = new List<POSRemoteResAccount>();

            var ps = new PosSocketAPI();
            if (ps.CanBeUsed)
            {
                remoteResAccounts = ps.GetAccounts();
            }

            // T must match POSRemoteResAccount for the cast to succeed.
            return ((object)remoteResAccounts as List<T>).Cast<T>().ToList();
        }

        public bool ReverseBatch(ref SdhPosTab pPosTab)
        {
            var ps = new PosSocketAPI();
            // When the socket cannot be used, the batch is not reversed: the tab keeps its links
            // and false is returned.
            if (ps.CanBeUsed)
            {
                var returnString = string.Empty;
                if (!ps.ReverseBatch(pPosTab, out returnString))
                {
                    // This message is only held in a local variable; the caller sees false alone.
                    returnString = "Client could not connect to Remote System!";
                    return false;
                }
            }
            else
            {
                return false;
            }
            // -1 marks the tab as no longer linked to an outside account or reservation.
            pPosTab.ExternalAccountID = -1;
            pPosTab.ExternalReservationID = -1;
            return true;
        }
    }

}
