/*
 * Exercises the table workflow against a seeded database: creating, loading, renaming,
 * reassigning, holding, closing, reinstating and searching tabs, plus plate control, take-out
 * contacts and employee accounts. Each test seeds rows with the Add, User, Tab and Line helpers
 * and calls the production methods. It then checks both their return values and the rows read back
 * with raw SQL through Run.
 */
using SdlUtils;
using Xunit;
using static StandalonePOS.Structs;

namespace StandalonePOS.Tests
{
    public class TablesTests : Db
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this venue row with its currency symbol
        /// is seeded before each test.
        /// </summary>
        public TablesTests() => Add("SdlVenues", new { CurrencySymbol = "R" });

        [Fact]
        public void CreateTable_Load_LoadAll_GiveTodaysOpenTabs()
        {
            // The user has three tabs: today's open "Window", one created yesterday, and a closed
            // one. Only "Window" must come back from LoadAll, so both the creation day and the
            // closed flag filter the list.
            int user = User();
            var tab = Tables.CreateTable(new SdhPosTab { Name = "Window", UserID = user, Covers = 4 });
            Add("SdPosTabs", new { Name = "Yesterday", UserID = user, DateCreated = DateTime.Now.AddDays(-1) });
            Tab("Done", user, closed: true);

            Assert.True(tab.PosTabID > 0);
            Assert.Equal(("Window", 4), (Tables.Load(tab.PosTabID).Name, Tables.Load(tab.PosTabID).Covers));
            Assert.Equal(new[] { "Window" }, Tables.LoadAll(user).Select(t => t.Name));
            // CreateTable also writes an activity log row that joins the table name and covers
            // with " - Created", and the exact spacing is part of the expected text.
            Assert.Equal("Table : Window   Covers : 4 - Created", Run("SELECT Description FROM SdActivityLog WHERE PosTabID=$1", tab.PosTabID));
        }

        [Fact]
        public void TableNameExists_AmongOpenTabs_And_UpdateTableName()
        {
            int ann = User(), bob = User("Bob");
            int tab = Tab("Bar 1", ann);
            Tab("Closed", ann, closed: true);

            // Bob finds ann's open "Bar 1" from " bar 1 ", so with the second argument false the
            // check ignores surrounding spaces and case and looks beyond the caller's own tabs.
            Assert.True(Tables.TableNameExists(" bar 1 ", false, bob));
            // With the second argument true, the same name is no longer reported for bob.
            Assert.False(Tables.TableNameExists("Bar 1", true, bob));
            // A closed tab's name does not count as taken, even for its own user.
            Assert.False(Tables.TableNameExists("Closed", false, ann));

            Assert.True(Tables.UpdateTableName("Patio's", tab, ann));
            Assert.Equal("Patio's", Tables.Load(tab).Name);
        }

        [Fact]
        public void ChangeStaff_MovesTabAndLiveLines_ChangeCovers_UpdatesCovers()
        {
            int ann = User(), bob = User("Bob");
            int tab = Tab("T", ann);
            int line = Line(tab, 10m);
            var posTab = Tables.Load(tab);
            // ChangeStaff takes the new owner from the tab object, so it is set on the loaded tab
            // before the call.
            posTab.UserID = bob;

            Assert.True(Tables.ChangeStaff(posTab, " - Staff", ann));
            // The tab's live line moves to bob along with the tab.
            Assert.Equal(bob, Run("SELECT UserID FROM SdTransactions WHERE TransactionID=$1", line));
            Assert.Equal(bob, Tables.Load(tab).UserID);
            Assert.False(Tables.ChangeStaff(null, "", ann));

            Assert.True(Tables.ChangeCovers(tab, 6, ann));
            // A tab id that matches no row gives false, while the real tab's covers become 6.
            Assert.False(Tables.ChangeCovers(-5, 6, ann));
            Assert.Equal(6, Tables.Load(tab).Covers);
        }

        [Fact]
        public void ChangeStaff_IsFalseWhenTabHasNoLiveLines()
        {
            int ann = User();
            var posTab = Tables.Load(Tab("T", ann));

            // A tab with no live lines gives false even though the tab exists.
            Assert.False(Tables.ChangeStaff(posTab, "", ann));
        }

        [Fact]
        public void CheckHeldByUserID_And_ChangeHeldByUserID()
        {
            int ann = User("Ann", "Lee"), bob = User("Bob", "Ray");
            int tab = Tab("T", ann);

            Assert.True(Tables.ChangeHeldByUserID(tab, true, ann));
            // Polls for up to 5 seconds (100 tries × 50 ms), so the test tolerates the stored hold
            // appearing after ChangeHeldByUserID returns.
            for (int i = 0; i < 100 && Tables.Load(tab).HeldByUserID != ann; i++) Thread.Sleep(50);
            Run("UPDATE SdPosTabs SET OpenTerminalID='2' WHERE PosTabID=$1", tab);

            // Another user on the same terminal and the holder on another terminal both get the
            // holder's full name. The holder asking from " 2" gets an empty string, so that id
            // matches the stored '2'.
            Assert.Equal("Ann Lee", Tables.CheckHeldByUserID(tab, bob, "2"));
            Assert.Equal("Ann Lee", Tables.CheckHeldByUserID(tab, ann, "3"));
            Assert.Equal("", Tables.CheckHeldByUserID(tab, ann, " 2"));

            // Releasing resets HeldByUserID to -1, which the loop waits for; after that, nobody is
            // reported as holding the tab.
            Assert.True(Tables.ChangeHeldByUserID(tab, false, ann));
            for (int i = 0; i < 100 && Tables.Load(tab).HeldByUserID != -1; i++) Thread.Sleep(50);
            Assert.Equal("", Tables.CheckHeldByUserID(tab, bob, "2"));
            Assert.False(Tables.ChangeHeldByUserID(0, true, ann));
        }

        [Fact]
        public void GetTabBalanceFromDatabase_And_HasTransactions_CountLiveCashLines()
        {
            int tab = Tab();
            Assert.False(Tables.HasTransactions(tab));
            Line(tab, 50m);
            Line(tab, -20m);
            Add("SdTransactions", new { PosTabID = tab, Amount = 99m, AccountID = 5 });
            Add("SdTransactions", new { PosTabID = tab, Amount = 77m, Cancel_TransactionID = 1 });

            // Only the two Line rows count, 50 − 20 = 30. The 99 allocated to an account and the
            // 77 carrying a Cancel_TransactionID are left out.
            Assert.Equal(30m, Tables.GetTabBalanceFromDatabase(tab));
            Assert.True(Tables.HasTransactions(tab));
        }

        [Fact]
        public void MayCloseTable_RefusedWhileLineIsOnAStay_CloseTable_ClosesAndInvoices()
        {
            int ann = User(), bob = User("Bob");
            int tab = Tab("T", ann);
            int line = Line(tab, 40m);
            Add("SdTransactions", new { PosTabID = tab, Amount = 5m, IsPrePaid = true });
            // A prepaid line does not stop closing, but a line with a ReservationID does, until it
            // is cancelled below.
            Assert.True(Tables.MayCloseTable(tab));
            int stay = Add("SdTransactions", new { PosTabID = tab, Amount = 9m, ReservationID = 3 });
            Assert.False(Tables.MayCloseTable(tab));
            Run("UPDATE SdTransactions SET Cancel_TransactionID=1 WHERE TransactionID=$1", stay);

            Assert.True(Tables.CloseTable(Tables.Load(tab), bob, true, " - Closed"));

            var closed = Tables.Load(tab);
            // Closing records bob as closer, resets the hold to -1 and stamps bob as originator on
            // the live line. It writes an invoice whose comment repeats the table header and links
            // it to that line.
            Assert.Equal((true, bob, -1), (closed.Closed, closed.Closed_UserID, closed.HeldByUserID));
            Assert.Equal(bob, Run("SELECT Originator_UserID FROM SdTransactions WHERE TransactionID=$1", line));
            Assert.Equal("Sale : Table : T   Covers : 2", Run("SELECT Comments FROM SdInvoices"));
            Assert.Equal(line, Run("SELECT TransactionID FROM SxInvoiceTransaction"));
        }

        [Fact]
        public void LoadAllClosed_ByClosedDateOrBySaleDate()
        {
            int ann = User();
            // "Old sale" was created five days ago but closed today, while "Today" was created
            // today but closed tomorrow. Searching today's range therefore separates the two date
            // modes.
            Add("SdPosTabs", new { Name = "Old sale", UserID = ann, Closed = true, DateCreated = DateTime.Today.AddDays(-5), Closed_Date = DateTime.Today.AddHours(1) });
            Add("SdPosTabs", new { Name = "Today", UserID = ann, Closed = true, DateCreated = DateTime.Today.AddHours(2), Closed_Date = DateTime.Today.AddDays(1) });
            Tab("Open", ann);
            var today = new ClosedSearchStruct { StartDate = DateTime.Today, EndDate = DateTime.Today };

            // With ByClosed the range is matched on Closed_Date, otherwise on DateCreated, and the
            // open tab appears in neither result.
            Assert.Equal(new[] { "Old sale" }, Tables.LoadAllClosed(ann, today with { ByClosed = true }).Select(t => t.Name));
            Assert.Equal(new[] { "Today" }, Tables.LoadAllClosed(ann, today).Select(t => t.Name));
        }

        [Fact]
        public void MayReinstateTable_RefusedWithEsdOrAfterMonthEndExportOrReconciliation()
        {
            int tab = Tab(closed: true);
            int line = Line(tab, 10m);
            Assert.True(Tables.MayReinstateTable(tab));

            // Each column blocks reinstating on its own and is cleared again, so the next column
            // is tested alone.
            foreach (var column in new[] { "MonthEndID", "Pastel_ExportID", "SalesReconID" })
            {
                Run($"UPDATE SdTransactions SET {column}=1 WHERE TransactionID=$1", line);
                Assert.False(Tables.MayReinstateTable(tab));
                Run($"UPDATE SdTransactions SET {column}=NULL WHERE TransactionID=$1", line);
            }
            // With ESD active on the venue, reinstating is refused even with all three columns
            // clear.
            Run("UPDATE SdlVenues SET ESDActive=TRUE");
            Assert.False(Tables.MayReinstateTable(tab));
        }

        [Fact]
        public void ReinstateClosedTable_ReopensVoidsInvoiceAndMakesAccountLinesCashSales()
        {
            int ann = User();
            int tab = Tab("T", ann);
            int line = Add("SdTransactions", new { PosTabID = tab, Amount = 30m, AccountID = 4, ContactID = 6 });
            Tables.CloseTable(Tables.Load(tab), ann, true, "");

            var result = Tables.ReinstateClosedTable(tab, ann);

            Assert.Equal((true, "POS table re-instated"), (result.Result, result.ResponseMessage));
            Assert.False(Tables.Load(tab).Closed);
            // The closing invoice is cancelled, and the account line becomes a cash sale with
            // AccountID and ContactID cleared.
            Assert.Equal(true, Run("SELECT IsCancelled FROM SdInvoices"));
            Assert.Equal(true, Run("SELECT IsCashSale AND AccountID IS NULL AND ContactID IS NULL FROM SdTransactions WHERE TransactionID=$1", line));
        }

        [Fact]
        public void ReinstateClosedTable_RefusedForDuplicateNameOrInvoicedStayLines()
        {
            int ann = User();
            int tab = Tab("T", ann);
            Add("SdTransactions", new { PosTabID = tab, Amount = 30m, ReservationID = 8 });
            Tables.CloseTable(Tables.Load(tab), ann, true, "");
            // A second open tab named "T" causes the first refusal.
            int open = Tab("T", ann);

            Assert.Equal("Tab/Table already exists !", Tables.ReinstateClosedTable(tab, ann).ResponseMessage);

            Run("DELETE FROM SdPosTabs WHERE PosTabID=$1", open);
            var result = Tables.ReinstateClosedTable(tab, ann);

            // With the clash removed, the invoiced stay line still refuses the reinstate: the tab
            // stays closed and nothing is logged as re-instated.
            Assert.False(result.Result);
            Assert.StartsWith("This table has been invoiced on invoice #", result.ResponseMessage);
            Assert.True(Tables.Load(tab).Closed);
            Assert.Equal(0L, Run("SELECT COUNT(*) FROM SdActivityLog WHERE Description LIKE '%re-instated'"));
        }

        [Fact]
        public void HasPlateControlItem_And_PlateNow_PlatePrintedPlateControlledItems()
        {
            // Only Food has PlateControl, so steak and soup are plate-controlled lines and beer is
            // not.
            int food = Add("SdlProductTypes", new { Name = "Food", PlateControl = true });
            int drink = Add("SdlProductTypes", new { Name = "Drink" });
            int tab = Tab();
            int steak = Add("SdTransactions", new { PosTabID = tab, Amount = 90m, CategoryID = food, IsPOSPrinted = true });
            int soup = Add("SdTransactions", new { PosTabID = tab, Amount = 40m, CategoryID = food });
            int beer = Add("SdTransactions", new { PosTabID = tab, Amount = 20m, CategoryID = drink, IsPOSPrinted = true });
            Assert.True(Tables.HasPlateControlItem(tab));

            var all = new List<int> { steak, soup, beer };
            // PlateNow returns an empty string even though 999 is in TransactionsToPlate but not
            // in AllTransactions. Afterwards only steak, the printed plate-controlled line, is
            // plated.
            Assert.Equal("", PlateControl.PlateNow(new PlateControl { PosTabID = tab, TransactionsToPlate = all.Append(999).ToList(), AllTransactions = all }));

            Assert.Equal(new[] { steak }, Run("SELECT array_agg(TransactionID) FROM SdTransactions WHERE HasBeenPlated") as int[]);
            // Unplated soup still counts as a plate control item, and once it is marked plated
            // none remain.
            Assert.True(Tables.HasPlateControlItem(tab));
            Run("UPDATE SdTransactions SET HasBeenPlated=TRUE WHERE TransactionID=$1", soup);
            Assert.False(Tables.HasPlateControlItem(tab));
        }

        [Fact]
        public void TakeOuts_GetTakeOutContact_ByContactOrOnlineOrder()
        {
            int title = Add("SdlTitles", new { Title = "Ms" });
            int contact = Add("SdContacts", new { TitleID = title, Firstname = "Ann", Lastname = "Lee", TelNumberCell = "082", EmailAddress = "a@b", PersonalAuth = true });
            int order = Add("OnlineOrders", new { ContactID = contact });

            var byContact = TakeOuts.GetTakeOutContact(contact, 0);
            Assert.Equal((contact, title, "Ann", "Lee", "082", "a@b", true), (byContact.ContactID, byContact.TitleID, byContact.FirstName, byContact.LastName, byContact.CellNo, byContact.Email, byContact.PersonalAuth));
            // An unknown contact id falls back to the online order's contact; when neither is
            // found, ContactID is 0.
            Assert.Equal(contact, TakeOuts.GetTakeOutContact(999, order).ContactID);
            Assert.Equal(0, TakeOuts.GetTakeOutContact(999, 0).ContactID);
        }

        [Fact]
        public void TakeOuts_SaveTakeOutContact_SavesAndLinks_RefusedForOnlineOrders()
        {
            int ann = User();
            int tab = Tab("Take out", ann);

            // Saving without a ContactID creates a contact, links it to the tab and stores
            // PersonalAuth as GuestConsent.
            Assert.True(TakeOuts.SaveTakeOutContact(tab, ann, new TakeOutContact { FirstName = "Bo", LastName = "Ng", CellNo = "083", PersonalAuth = true }));
            int contact = Tables.Load(tab).ContactID;
            Assert.Equal(true, Run("SELECT GuestConsent FROM SdContacts WHERE ContactID=$1", contact));

            // Passing the existing ContactID updates that row in place: the name changes, the tab
            // keeps the same contact and only one contact exists.
            Assert.True(TakeOuts.SaveTakeOutContact(tab, ann, new TakeOutContact { ContactID = contact, FirstName = "Bob", LastName = "Ng" }));
            Assert.Equal(("Bob", contact), (TakeOuts.GetTakeOutContact(contact, 0).FirstName, Tables.Load(tab).ContactID));
            Assert.Equal(1L, Run("SELECT COUNT(*) FROM SdContacts"));

            // Once the tab has an online order the save is refused and the stored name stays
            // "Bob".
            Run("UPDATE SdPosTabs SET OnlineOrderID=1 WHERE PosTabID=$1", tab);
            Assert.False(TakeOuts.SaveTakeOutContact(tab, ann, new TakeOutContact { ContactID = contact, FirstName = "X" }));
            Assert.Equal("Bob", TakeOuts.GetTakeOutContact(contact, 0).FirstName);
        }

        [Fact]
        public void EmployeeAccounts_StaffPayCostPriceAndTabsBillToStaffAccount()
        {
            int ann = User();
            Run("UPDATE SdlUsers SET AllowEmployeeAccount=TRUE WHERE UserID=$1", ann);
            int staff = Add("SdAccounts", new { Name = "Sam", AccountTypeID = (int)PosAccountType.HotelHousekeeping });
            int debtor = Add("SdAccounts", new { Name = "Bar", AccountTypeID = 1 });
            int beer = Add("SdlProducts", new { Name = "Beer" });
            Add("SdStock", new { ProductID = beer, StorageAreaID = 2, CostPrice = 6m });
            int tab = Tab("T", ann);
            int line = Add("SdTransactions", new { PosTabID = tab, ProductID = beer, StorageAreaID = 2, Quantity = (short)3, UnitPrice = 20m, Amount = 60m });

            Assert.True(EmployeeAccounts.AllowEmployeeAccount(ann));
            Assert.False(EmployeeAccounts.AllowEmployeeAccount(User("Bob")));
            Assert.True(EmployeeAccounts.IsStaffAcc(staff));
            Assert.False(EmployeeAccounts.IsStaffAcc(debtor));
            // A staff account pays cost price, 6 × 3 = 18, instead of the line's 60, while a
            // non-staff account keeps 60.
            Assert.Equal(18m, EmployeeAccounts.GetStaffAmount(beer, 60m, 3, tab, 2, staff));
            Assert.Equal(60m, EmployeeAccounts.GetStaffAmount(beer, 60m, 3, tab, 2, debtor));

            // This gives false while the tab is not yet allocated to an account.
            Assert.False(EmployeeAccounts.ApplyStaffAmountToTable(tab, ann));
            Assert.True(EmployeeAccounts.AllocateTableToAccount(tab, staff, "Sam", ann));
            // Allocation appends the account name in brackets to the table name, sets AccountID
            // and resets ContactID to -1.
            Assert.Equal(("T - (Sam)", staff, -1), (Tables.Load(tab).Name, Tables.Load(tab).AccountID, Tables.Load(tab).ContactID));

            Assert.True(EmployeeAccounts.ApplyStaffAmountToTable(tab, ann));
            // After allocation, the line is repriced from 60 to 18, and a repeat call returns
            // false.
            Assert.Equal(18m, Run("SELECT Amount FROM SdTransactions WHERE TransactionID=$1", line));
            Assert.False(EmployeeAccounts.ApplyStaffAmountToTable(tab, ann));
        }
    }
}
