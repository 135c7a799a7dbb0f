// Stand-in for the two remote reservation systems (servers, not rebuilt): RemoteReservationServer
// listens on a loopback port that tests and tries start, holds the in-house guests and accounts
// handed to it and records the batches (tabs) it is asked to reverse. PosSocketAPI reaches it at
// the venue's remote reservation host and port; NightsBridgePosAPI at NIGHTSBRIDGE_ADDRESS (host:port).
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils.Structs;

namespace SdlUtils
{
    public class RemoteReservationServer : LineServer
    {
        public List<POSRemoteResInHouseGuests> Guests { get; } = new List<POSRemoteResInHouseGuests>();
        public List<POSRemoteResAccount> Accounts { get; } = new List<POSRemoteResAccount>();
        public List<int> ReversedBatches { get; } = new List<int>();
        public bool RejectReversals { get; set; }

        /// <summary>
        /// PING, GUESTS (id|name|room lines), ACCOUNTS (id|name lines) and REVERSE tab (OK or FAIL).
        /// </summary>
        protected override IEnumerable<string> Answer(string pRequest)
        {
            string[] lWords = pRequest.Split(' ');
            switch (lWords[0])
            {
                case "GUESTS":
                    return Guests.Select(g => g.ReservationID + "|" + g.GuestName + "|" + g.RoomName).ToList();
                case "ACCOUNTS":
                    return Accounts.Select(a => a.AccountID + "|" + a.Name).ToList();
                case "REVERSE":
                    if (RejectReversals)
                    {
                        return new[] { "FAIL" };
                    }
                    ReversedBatches.Add(int.Parse(lWords[1]));
                    return new[] { "OK" };
                default:
                    return new string[0];
            }
        }

        internal static List<POSRemoteResInHouseGuests> ToGuests(List<string> pLines)
        {
            return pLines?.Select(l => l.Split('|')).Select(w => new POSRemoteResInHouseGuests { ReservationID = int.Parse(w[0]), GuestName = w[1], RoomName = w[2] }).ToList();
        }
    }

    public class PosSocketAPI
    {
        private readonly string mHost;
        private readonly int mPort;

        public PosSocketAPI()
        {
            RemoteResSettings lSettings = SdlCache.ActiveVenue?.POSRemoteRes ?? new RemoteResSettings();
            mHost = lSettings.IPAddressString;
            mPort = lSettings.IPPort;
            CanBeUsed = LineServer.Ask(mHost, mPort, "PING") != null;
        }

        public bool CanBeUsed { get; }

        public List<POSRemoteResInHouseGuests> GetInHouseGuests()
        {
            return RemoteReservationServer.ToGuests(LineServer.Ask(mHost, mPort, "GUESTS"));
        }

        public List<POSRemoteResAccount> GetAccounts()
        {
            return LineServer.Ask(mHost, mPort, "ACCOUNTS")?.Select(l => l.Split('|')).Select(w => new POSRemoteResAccount { AccountID = int.Parse(w[0]), Name = w[1] }).ToList();
        }

        /// <summary>
        /// Asks the server to reverse the tab's batch; pMessage says why it could not.
        /// </summary>
        public bool ReverseBatch(SdhPosTab pPosTab, out string pMessage)
        {
            List<string> lAnswer = LineServer.Ask(mHost, mPort, "REVERSE " + pPosTab.PosTabID);
            pMessage = lAnswer == null ? "No answer" : lAnswer.FirstOrDefault() == "OK" ? string.Empty : "Reversal refused";
            return pMessage.Length == 0;
        }
    }

    public class NightsBridgePosAPI
    {
        private readonly string mHost;
        private readonly int mPort;

        public NightsBridgePosAPI()
        {
            string[] lAddress = (Environment.GetEnvironmentVariable("NIGHTSBRIDGE_ADDRESS") ?? "").Split(':');
            mHost = lAddress[0];
            mPort = lAddress.Length > 1 ? int.Parse(lAddress[1]) : 0;
        }

        public bool IsOnline()
        {
            return mHost.Length > 0 && LineServer.Ask(mHost, mPort, "PING") != null;
        }

        public List<POSRemoteResInHouseGuests> GetInHouseReservations()
        {
            return RemoteReservationServer.ToGuests(LineServer.Ask(mHost, mPort, "GUESTS"));
        }
    }
}
