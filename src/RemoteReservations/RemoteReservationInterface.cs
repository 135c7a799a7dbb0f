/*
 * Plain data carriers for a remote reservation's tag and a room's tag.
 * NightsBridgeRemoteReservations.CloseToAccount takes a ReserTagInfo by reference. RoomTag pairs a
 * reservation's contact, account, guest, group and room with its unprocessed product details.
 */
using System;
using System.Collections.Generic;
using SdlUtils;

namespace StandalonePOS.RemoteReservations
{
    public struct ReserTagInfo
    {
        public Int32 ResID;
        public Int32 ContactID;
        public Int32 AccountID;
        public String Name;
        public String Room;
        public bool IsConference;
        public DateTime Arrival;
        public DateTime Departure;
        public Int32 ProductCount;
    }

    public struct RoomTag
       {
           public Int32 ReservationID;
           public Int32 ContactID;
           public Int32 AccountID;
           public String GuestName;
           public String GroupName;
           public String RoomName;
           public List<SdlUtils.Structs.ReservationProductDetails> UnProcessedProductsDetail;
       }
}
