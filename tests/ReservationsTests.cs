/*
 * Tests charging a tab to reservations and to remote reservation systems. The areas covered are:
 * listing which guests and accounts a tab can be posted to, moving tab lines onto a stay or
 * account and closing the tab, and checking allocation. The constructor seeds one venue and one
 * user for every test. Stay builds an accommodation product, a reservation and the guest's contact
 * link. The remote tests run a local RemoteReservationServer and point the venue or an environment
 * variable at its port, then check reachability, guest and account lists, batch reversal and table
 * reinstating.
 */
using SdlUtils;
using SdlUtils.Structs;
using StandalonePOS.RemoteReservations;
using Xunit;
using static SdlUtils.SdhReservationStatus;

namespace StandalonePOS.Tests
{
    public class ReservationsTests : Db
    {
        /// <summary>
        /// These extra SQL columns are passed to LoadPOSPostReservations. The tests below expect
        /// the account tag to carry a ProductCount of 20 and the contact tags 18.
        /// </summary>
        private const string Counts = ",18 AS C18,19 AS C19,20 AS C20,21 AS C21";
        /// <summary>
        /// The user created in the constructor, used both as tab owner and as the acting user.
        /// </summary>
        private readonly int ann;

        public ReservationsTests()
        {
            Add("SdlVenues", new { CurrencySymbol = "R" });
            ann = User();
        }

        private static int Contact(string first, bool blocked = false) => Add("SdContacts", new { Firstname = first, Lastname = "X", BlockFromPOS = blocked });
        private static int Account(string name, bool blocked = false) => Add("SdAccounts", new { Name = name, BlockPOS = blocked });

        /// <summary>
        /// The product's Name is the room and its Description is "Suite", which gives the expected
        /// room label "12 - Suite". The guest is linked with HaveAccount true so that it can be
        /// listed.
        /// </summary>
        private static int Stay(string room, int contact, ResStatus status = ResStatus.Arrived, bool conference = false, object other = null, object agent = null, object agent2 = null, object accountContact = null)
        {
            int product = Add("SdlProducts", new { Name = room, Description = "Suite", IsAccommodation = true });
            int stay = Add("SdReservations", new { ProductID = product, ContactID = contact, ReservationStatusID = (int)status, IsConference = conference, Other_AccountID = other, Agent_AccountID = agent, Agent2_AccountID = agent2, Account_ContactID = accountContact });
            Add("SxReservationContacts", new { ReservationID = stay, ContactID = contact, HaveAccount = true });
            return stay;
        }

        [Fact]
        public void LoadPOSPostReservations_OrdinaryStayListsUnblockedPartiesOnce()
        {
            // Other Co is both the other account and agent2, yet must appear only once. Agent Co
            // is blocked, Nia has no account, and stay 14's guest Bo is blocked, so all three are
            // left out.
            int guest = Contact("Gus"), friend = Contact("Fay");
            int other = Account("Other Co"), agent = Account("Agent Co", blocked: true);
            int stay = Stay("12", guest, other: other, agent: agent, agent2: other);
            Add("SxReservationContacts", new { ReservationID = stay, ContactID = friend, HaveAccount = true });
            Add("SxReservationContacts", new { ReservationID = stay, ContactID = Contact("Nia"), HaveAccount = false });
            Stay("14", Contact("Bo", blocked: true));

            var tags = Reservations.LoadPOSPostReservations(-1, "");

            Assert.Equal(new[] { "Other Co", "Gus X", "Fay X" }, tags.Select(t => t.Name));
            // Account tags carry ContactID -1 and contact tags carry AccountID -1.
            Assert.Equal(("12 - Suite", other, -1), (tags[0].Room, tags[0].AccountID, tags[0].ContactID));
            Assert.Equal((guest, -1, stay), (tags[1].ContactID, tags[1].AccountID, tags[1].ResID));
            // Passing the stay id limits the list to that stay.
            Assert.Equal(new[] { 20, 18, 18 }, Reservations.LoadPOSPostReservations(stay, Counts).Select(t => t.ProductCount));
        }

        [Fact]
        public void LoadPOSPostReservations_ConferenceStayListsAgentAccountContactAndBillAccounts()
        {
            int guest = Contact("Gus"), payer = Contact("Pat");
            int agent = Account("Agent Co"), billed = Account("Bill Co");
            // Agent Co fills both the other and the agent slot but must be listed once. The payer
            // is named as the account contact and also as a bill account. The contact bill account
            // is expected to be shown as "Pat - X".
            int conf = Stay("Hall", guest, conference: true, other: agent, agent: agent, accountContact: payer);
            Add("SxReservationBillAccounts", new { ReservationID = conf, AccountID = billed });
            Add("SxReservationBillAccounts", new { ReservationID = conf, ContactID = payer });
            // A conference with no other parties is expected to list only its guest.
            int plain = Stay("Hall B", guest, conference: true);

            var tags = Reservations.LoadPOSPostReservations(conf, "");

            Assert.Equal(new[] { "Agent Co", "Gus X", "Bill Co", "Pat - X" }, tags.Select(t => t.Name));
            Assert.All(tags, t => Assert.Equal(("Conference", true), (t.Room, t.IsConference)));
            Assert.Equal(18, Assert.Single(Reservations.LoadPOSPostReservations(plain, Counts)).ProductCount);
        }

        [Fact]
        public void LoadPOSPostReservations_CheckedOutOnlyWithActiveOuts_RoomsInNumericOrder()
        {
            // Room names are expected in numeric order, 9 before 10, with the non-numeric "A"
            // last. The checked-out stay appears only after ActiveOutsInPOS is set, and then it
            // comes first.
            Stay("10", Contact("Ten"));
            Stay("A", Contact("Ay"));
            Stay("9", Contact("Nine"));
            Stay("8", Contact("Out"), ResStatus.CheckedOut);

            Assert.Equal(new[] { "Nine X", "Ten X", "Ay X" }, Reservations.LoadPOSPostReservations(-1, "").Select(t => t.Name));
            Run("UPDATE SdlVenues SET ActiveOutsInPOS=TRUE");
            Assert.Equal(new[] { "Out X", "Nine X", "Ten X", "Ay X" }, Reservations.LoadPOSPostReservations(-1, "").Select(t => t.Name));
        }

        [Fact]
        public void CheckIfReservationProductsExist_And_IsTableReservationsTentative()
        {
            int stay = Stay("12", Contact("Gus"));
            // Only one reservation exists at this point, so the query without a WHERE clause
            // returns the stay's room product.
            int room = (int)Run("SELECT ProductID FROM SdReservations");
            int dinner = Add("SdlProducts", new { Name = "Dinner" });
            int old = Add("SdlProducts", new { Name = "Old", IsActive = false });
            Add("SdReservationProducts", new { ReservationID = stay, ProductID = room });
            Add("SdReservationProducts", new { ReservationID = stay, ProductID = old });
            // The accommodation room and the inactive product do not count. Only the active Dinner
            // line makes the check true.
            Assert.False(Reservations.CheckIfReservationProductsExist(stay));

            Add("SdReservationProducts", new { ReservationID = stay, ProductID = dinner });
            Assert.True(Reservations.CheckIfReservationProductsExist(stay));

            int tentative = Add("SdReservations", new { IsTentative = true });
            // The check is true when any reservation in the list is tentative.
            Assert.False(Reservations.IsTableReservationsTentative(new List<int> { stay }));
            Assert.True(Reservations.IsTableReservationsTentative(new List<int> { stay, tentative }));
        }

        [Fact]
        public void TransferPOSTransToRoom_MovesLinesToGuestAccountOrRemoteAccount_AndClosesTab()
        {
            int guest = Contact("Gus"), acc = Account("Bar Co");
            int stay = Stay("12", guest);
            int tab1 = Tab("A", ann), tab2 = Tab("B", ann), tab3 = Tab("C", ann);
            // This line already carries ReservationID 77 and is expected to keep it after the
            // transfer.
            int line1 = Line(tab1, 40m), linked = Add("SdTransactions", new { PosTabID = tab1, Amount = 5m, ReservationID = 77 });
            int line2 = Line(tab2, 30m), line3 = Line(tab3, 20m);

            // Three targets are tested. A guest contact sets ReservationID and ContactID and
            // leaves AccountID null. A stay with an account sets ReservationID and AccountID. An
            // account without ResID sets only AccountID.
            Assert.True(Transactions.TransferPOSTransToRoom(tab1, ann, new ReserTagInfo { ResID = stay, ContactID = guest }));
            Assert.True(Transactions.TransferPOSTransToRoom(tab2, ann, new ReserTagInfo { ResID = stay, AccountID = acc }));
            Assert.True(Transactions.TransferPOSTransToRoom(tab3, ann, new ReserTagInfo { AccountID = acc, Name = "Remote " }));

            Assert.Equal(new object[] { stay, guest, null }, new[] { "ReservationID", "ContactID", "AccountID" }.Select(c => Run($"SELECT {c} FROM SdTransactions WHERE TransactionID=$1", line1)));
            Assert.Equal(77, Run("SELECT ReservationID FROM SdTransactions WHERE TransactionID=$1", linked));
            Assert.Equal((stay, acc), ((int)Run("SELECT ReservationID FROM SdTransactions WHERE TransactionID=$1", line2), (int)Run("SELECT AccountID FROM SdTransactions WHERE TransactionID=$1", line2)));
            Assert.Equal((null, acc), (Run("SELECT ReservationID FROM SdTransactions WHERE TransactionID=$1", line3), (int)Run("SELECT AccountID FROM SdTransactions WHERE TransactionID=$1", line3)));
            Assert.All(new[] { tab1, tab2, tab3 }, t => Assert.True(Tables.Load(t).Closed));
            // The log text must end in "Remote", so the trailing space in the tag's name is
            // expected to be gone.
            Assert.Equal(1L, Run("SELECT COUNT(*) FROM SdActivityLog WHERE Description LIKE '%Closed to account : Remote'"));
        }

        [Fact]
        public void AllocateTransDirectlyToRoom_ThenTransferPOSTransDirectlyToRoom()
        {
            int stay = Stay("12", Contact("Gus"));
            int tentative = Add("SdReservations", new { IsTentative = true });
            int tab = Tab("A", ann);
            int line = Line(tab, 40m);

            Assert.False(Transactions.AllPOSTransactionsAllocated(tab));
            // A tentative reservation is refused, while the arrived stay can be allocated.
            Assert.False(Transactions.AllocateTransDirectlyToRoom(tentative, tab, ann));
            Assert.True(Transactions.AllocateTransDirectlyToRoom(stay, tab, ann));
            Assert.True(Transactions.AllPOSTransactionsAllocated(tab));

            Assert.True(Transactions.TransferPOSTransDirectlyToRoom(tab, ann));
            Assert.Equal(stay, Run("SELECT ReservationID FROM SdTransactions WHERE TransactionID=$1", line));
            Assert.True(Tables.Load(tab).Closed);
            // After the tab has been transferred and closed, a second transfer must return false.
            Assert.False(Transactions.TransferPOSTransDirectlyToRoom(tab, ann));
        }

        [Fact]
        public void SemperRemoteReservations_ServesGuestsAccountsAndReversesBatches()
        {
            using var server = new RemoteReservationServer();
            server.Guests.Add(new POSRemoteResInHouseGuests { ReservationID = 5, GuestName = "Gus", RoomName = "12" });
            server.Accounts.Add(new POSRemoteResAccount { AccountID = 8, Name = "Bar Co" });
            var semper = RemoteReservationsWrapper.GetRemoteReservations();
            // Before a host is configured, the wrapper's system is expected to be inactive.
            Assert.False(semper.IsActive());

            // Setting the host and port makes the wrapper return a SemperRemoteReservations.
            Run("UPDATE SdlVenues SET RemoteResHost='127.0.0.1', RemoteResPort=$1", server.Port);
            var remote = Assert.IsType<SemperRemoteReservations>(RemoteReservationsWrapper.GetRemoteReservations());
            Assert.True(remote.IsActive() && remote.CanAccessServer());
            Assert.Equal(("Gus", "12"), (remote.GetInHouseGuests<POSRemoteResInHouseGuests>()[0].GuestName, remote.GetInHouseGuests<POSRemoteResInHouseGuests>()[0].RoomName));
            Assert.Equal("Bar Co", Assert.Single(remote.GetRemoteAccounts<POSRemoteResAccount>()).Name);

            var tab = new SdhPosTab { PosTabID = 3, ExternalAccountID = 8, ExternalReservationID = 5 };
            // On success the server records PosTabID 3, and the tab's external ids are reset to -1
            // through the ref parameter.
            Assert.True(remote.ReverseBatch(ref tab));
            Assert.Equal((3, -1, -1), (server.ReversedBatches.Single(), tab.ExternalAccountID, tab.ExternalReservationID));
            server.RejectReversals = true;
            Assert.False(remote.ReverseBatch(ref tab));

            server.Dispose();
            // Once the server is disposed, the checks report no access, guest lists come back
            // null, and a reversal fails without touching ExternalAccountID.
            Assert.False(remote.CanAccessServer());
            Assert.Null(remote.GetInHouseGuests<POSRemoteResInHouseGuests>());
            tab.ExternalAccountID = 8;
            Assert.False(remote.ReverseBatch(ref tab));
            Assert.Equal(8, tab.ExternalAccountID);
        }

        [Fact]
        public void NightsBridgeRemoteReservations_ChosenByVenue_GuestsFromItsAddress()
        {
            using var server = new RemoteReservationServer();
            server.Guests.Add(new POSRemoteResInHouseGuests { ReservationID = 5, GuestName = "Gus", RoomName = "12" });
            // A NightsBridgeBBID alone selects NightsBridge and makes it active, while its address
            // comes from the NIGHTSBRIDGE_ADDRESS environment variable.
            Run("UPDATE SdlVenues SET NightsBridgeBBID='BB1'");
            var remote = RemoteReservationsWrapper.GetRemoteReservations();
            Assert.Equal((RemoteResTypeEnum.NightsBridge, true), (remote.SystemType, remote.IsActive()));

            Environment.SetEnvironmentVariable("NIGHTSBRIDGE_ADDRESS", "127.0.0.1:" + server.Port);
            try
            {
                Assert.True(remote.CanAccessServer());
                Assert.Equal(5, Assert.Single(remote.GetInHouseGuests<POSRemoteResInHouseGuests>()).ReservationID);
            }
            finally
            {
                // Environment variables are process-wide, so the address is cleared in the finally
                // block even when an assertion fails. After clearing, the server is expected to be
                // unreachable.
                Environment.SetEnvironmentVariable("NIGHTSBRIDGE_ADDRESS", null);
            }
            Assert.False(remote.CanAccessServer());
            Assert.Null(remote.GetInHouseGuests<POSRemoteResInHouseGuests>());
        }

        [Fact]
        public void Tables_MayCloseAndReinstate_WithRemoteSystemActive()
        {
            using var server = new RemoteReservationServer();
            int tab = Tab("A", ann);
            Line(tab, 10m);
            Add("SdTransactions", new { PosTabID = tab, Amount = 9m, ReservationID = 3 });
            Run("UPDATE SdlVenues SET RemoteResHost='127.0.0.1', RemoteResPort=$1", server.Port);
            // While the tab has no external ids it may be closed. Once it has a remote reservation
            // and account, closing must be refused, and the test then closes it directly.
            Assert.True(Tables.MayCloseTable(tab));
            Run("UPDATE SdPosTabs SET ExternalReservationID=5, ExternalAccountID=6 WHERE PosTabID=$1", tab);
            Assert.False(Tables.MayCloseTable(tab));
            Tables.CloseTable(Tables.Load(tab), ann, false, "");

            server.RejectReversals = true;
            // A rejected reversal must give this message and leave the tab closed.
            Assert.Equal("Client could not connect to Remote System!", Tables.ReinstateClosedTable(tab, ann).ResponseMessage);
            Assert.True(Tables.Load(tab).Closed);

            server.RejectReversals = false;
            Assert.True(Tables.ReinstateClosedTable(tab, ann).Result);
            // A successful reinstate reopens the tab, resets its ExternalReservationID to -1 and
            // reverses the tab's batch on the server.
            Assert.Equal((false, -1, tab), (Tables.Load(tab).Closed, Tables.Load(tab).ExternalReservationID, server.ReversedBatches.Single()));

            Tables.CloseTable(Tables.Load(tab), ann, false, "");
            Run("UPDATE SdlVenues SET NightsBridgeBBID='BB1'");
            // With NightsBridge configured, reinstating is refused outright.
            Assert.Equal("NightsBridge tables may not be re-instated.", Tables.ReinstateClosedTable(tab, ann).ResponseMessage);
        }
    }
}
