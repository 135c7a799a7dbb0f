/*
 * Checks the reference-data loaders (accounts, venue, categories, devices, levies, products,
 * rates, reasons, taxes, users, terminals, tables and the activity log) against rows inserted
 * straight into the fresh database. Each test seeds only the columns that matter to it and leaves
 * the rest to schema defaults. It then compares the loader's output by name order and a few key
 * fields. Rows that are inactive, blocked or of the wrong type are seeded next to usable ones, so
 * the tests check filtering as well as loading.
 */
using SdlUtils;
using Xunit;

namespace StandalonePOS.Tests
{
    public class ReferenceDataTests : Db
    {
        /// <summary>
        /// HasCreditLimit is set only for a positive limit, so the default limit of 0 stands for an
        /// account with no credit limit.
        /// </summary>
        private static int Account(string name, string number, int type = 1, decimal limit = 0, bool blocked = false, bool active = true) =>
            Add("SdAccounts", new { Name = name, AccountNumber = number, AccountTypeID = type, CreditLimit = limit, HasCreditLimit = limit > 0, BlockPOS = blocked, IsActive = active });

        [Fact]
        public void GetAccounts_ListsUsableDebtorsByNameWithCreditAvailable()
        {
            // Zulu Bar has a limit of 500 and owes 120, so it is expected to show 380 available
            // credit and a balance of 120. Alpha Inn has no limit and shows 0. The blocked,
            // inactive and HotelClient accounts must not be listed, and the rest come back sorted
            // by name.
            int bar = Account("Zulu Bar", "A1", limit: 500);
            Account("Alpha Inn", "A2");
            Account("Blocked", "A3", blocked: true);
            Account("Gone", "A4", active: false);
            Account("Guest", "A5", type: (int)PosAccountType.HotelClient);
            Add("SdTransactions", new { AccountID = bar, Amount = 120m });

            var accounts = Accounts.GetAccounts(null, -1, false);

            Assert.Equal(new[] { "Alpha Inn", "Zulu Bar" }, accounts.Select(a => a.Name));
            Assert.Equal(380m, accounts[1].TotalAvail);
            Assert.Equal(120m, accounts[1].BalanceAvail);
            Assert.Equal(0m, accounts[0].TotalAvail);
        }

        [Fact]
        public void GetAccounts_SearchesNameAndNumberAndFiltersByType()
        {
            // The search term "o'b" holds a quote and must still match O'Brien. The terms "brien"
            // and "ob-" match on name or account number, so Smith is found through OB-7. The call
            // with 2 and true is expected to give only the housekeeping account.
            Account("O'Brien", "X9", type: 2);
            Account("Smith", "OB-7", type: 1);
            Account("Staff Sam", "S1", type: (int)PosAccountType.HotelHousekeeping);

            Assert.Equal(new[] { "O'Brien" }, Accounts.GetAccounts(new List<string> { "o'b" }, -1, false).Select(a => a.Name));
            Assert.Equal(new[] { "O'Brien", "Smith" }, Accounts.GetAccounts(new List<string> { "brien", "ob-" }, -1, false).Select(a => a.Name));
            Assert.Equal(new[] { "Smith" }, Accounts.GetAccounts(null, 1, false).Select(a => a.Name));
            Assert.Equal(new[] { "Staff Sam" }, Accounts.GetAccounts(null, 2, true).Select(a => a.Name));
        }

        [Fact]
        public void GetAccountCreditLimit_TrueWhenTotalWouldExceedLimit()
        {
            int acc = Account("Bar", "A1", limit: 100);
            Add("SdTransactions", new { AccountID = acc, Amount = 80m });

            // With a limit of 100 and 80 owed, a further 30 makes 110 and exceeds the limit, while
            // 10 makes 90 and does not. An account without a limit never exceeds.
            Assert.True(Accounts.GetAccountCreditLimit(acc, 30m));
            Assert.False(Accounts.GetAccountCreditLimit(acc, 10m));
            Assert.False(Accounts.GetAccountCreditLimit(Account("Open", "A2"), 1000m));
        }

        [Fact]
        public void GetPOSVenue_GivesVenueSettingsOrEmpty()
        {
            // Before any venue row exists, the call gives an empty venue with VenueID 0 rather
            // than null.
            Assert.Equal(0, ActiveVenue.GetPOSVenue().VenueID);

            int venue = Add("SdlVenues", new { CurrencySymbol = "R", PromptReason = true, DefaultScaleProductID = 7 });
            var v = ActiveVenue.GetPOSVenue();

            Assert.Equal((venue, "R", true, 7), (v.VenueID, v.CurrencySymbol, v.PromptReason, v.DefaultScaleProductID));
        }

        [Fact]
        public void Categories_LoadAll_GivesActiveMappedCategoriesWithStorageArea()
        {
            // Only categories mapped to this terminal and still active are expected. The terminal
            // maps Food to storage area 3, Drinks to 0 and inactive Old to 3, while Unmapped has
            // no mapping. So Drinks and Food come back in name order, and Drinks keeps its storage
            // area of 0.
            int term = Add("SdPosTerminals", new { TermName = "Bar", TermNo = "1" });
            int food = Add("SdlProductTypes", new { Name = "Food", PlateControl = true });
            int drinks = Add("SdlProductTypes", new { Name = "Drinks" });
            int old = Add("SdlProductTypes", new { Name = "Old", IsActive = false });
            Add("SdlProductTypes", new { Name = "Unmapped" });
            Add("SxTerminalCategories", new { PosTerminalID = term, CategoryID = food, StorageAreaID = 3 });
            Add("SxTerminalCategories", new { PosTerminalID = term, CategoryID = drinks, StorageAreaID = 0 });
            Add("SxTerminalCategories", new { PosTerminalID = term, CategoryID = old, StorageAreaID = 3 });

            var cats = Categories.LoadAll(term);

            Assert.Equal(new[] { "Drinks", "Food" }, cats.Select(c => c.Name));
            Assert.Equal((0, 3, true), (cats[0].StorageAreaID, cats[1].StorageAreaID, cats[1].PlateControl));
        }

        [Fact]
        public void Devices_LoadAll_GivesPaymentDevices()
        {
            int id = Add("SdlPaymentDevices", new { Name = "Card 1", DeviceType = 2 });

            var device = Assert.Single(Devices.LoadAll());
            Assert.Equal((id, "Card 1"), (device.PaymentDeviceID, device.Name));
        }

        [Fact]
        public void Levies_LoadAll_GivesActiveLeviesThatAreNotAccommodationOnly()
        {
            Add("SdPosTerminals", new { TermName = "Bar", TermNo = "1" });
            Add("SdlLevies", new { Name = "Service" });
            Add("SdlLevies", new { Name = "Bed", AccomOnly = true });
            Add("SdlLevies", new { Name = "Old", IsActive = false });

            Assert.Equal(new[] { "Service" }, Levies.LoadAll().Select(l => l.Name));
        }

        [Fact]
        public void Products_And_SubCategories_LoadAll_GiveActiveRowsByName()
        {
            // Inactive Cider and the Old subcategory must be left out, and the rest must be sorted
            // by name.
            Add("SdlProducts", new { Name = "Tea", ProductTypeID = 1 });
            Add("SdlProducts", new { Name = "Beer", ProductTypeID = 1, IsStockItem = true });
            Add("SdlProducts", new { Name = "Cider", IsActive = false });
            Add("SdlSubCategories", new { Name = "Hot", ProductTypeID = 1 });
            Add("SdlSubCategories", new { Name = "Cold", ProductTypeID = 1 });
            Add("SdlSubCategories", new { Name = "Old", IsActive = false });

            Assert.Equal(new[] { "Beer", "Tea" }, Products.LoadAll().Select(p => p.Name));
            Assert.True(Products.LoadAll()[0].IsStockItem);
            Assert.Equal(new[] { "Cold", "Hot" }, SubCategories.LoadAll().Select(s => s.Name));
        }

        [Fact]
        public void Rates_LoadAll_GivesTillRatesElseVenueDefault()
        {
            // While no rate is marked IsPOS, the venue's DefaultRateNameID is the only rate
            // listed. Once IsPOS rates exist, only those are listed and Standard drops out.
            int standard = Add("SdlRateNames", new { Name = "Standard" });
            Add("SdlVenues", new { DefaultRateNameID = standard });

            Assert.Equal(new[] { "Standard" }, Rates.LoadAll().Select(r => r.Name));

            Add("SdlRateNames", new { Name = "Happy Hour", IsPOS = true });
            Add("SdlRateNames", new { Name = "Package", IsPOS = true, IsPackage = true });

            var rates = Rates.LoadAll();
            Assert.Equal(new[] { "Happy Hour", "Package" }, rates.Select(r => r.Name));
            Assert.True(rates[1].IsPackage);
        }

        [Fact]
        public void Reasons_LoadAll_GivesActiveVoidOrDiscountReasons()
        {
            // True asks for void reasons and false for discount reasons, and the inactive void
            // reason is left out.
            Add("SdlPOSVoidReasons", new { POSVoidReason = "Spilt" });
            Add("SdlPOSVoidReasons", new { POSVoidReason = "Old", IsActive = false });
            Add("SdlDiscountReasons", new { DiscountReason = "Regular" });

            Assert.Equal(new[] { "Spilt" }, Reasons.LoadAll(true).Select(r => r.ReasonName));
            Assert.Equal(new[] { "Regular" }, Reasons.LoadAll(false).Select(r => r.ReasonName));
        }

        [Fact]
        public void TaxInfos_LoadAll_GivesTheTaxes()
        {
            // IsActive is not inserted but is expected to be true, from the column default.
            Add("SdlTaxes", new { Name = "VAT", Percentage = 15.0, RuleDays = 30 });

            var tax = Assert.Single(TaxInfos.LoadAll());
            Assert.Equal(("VAT", 15.0, 30, true), (tax.Name, tax.Percentage, tax.RuleDays, tax.IsActive));
        }

        [Fact]
        public void Users_LoadAll_LeavesOutExcludedPasswordAndUsersWithoutTill()
        {
            // Only Ann should remain: Sys has the password value "CRS", Office has AuthApps 2, and
            // Left is inactive.
            User("Ann");
            Add("SdlUsers", new { Firstname = "Sys", LoginPassword = "CRS", AuthApps = 1 });
            Add("SdlUsers", new { Firstname = "Office", LoginPassword = "x", AuthApps = 2 });
            Add("SdlUsers", new { Firstname = "Left", LoginPassword = "x", AuthApps = 1, IsActive = false });

            Assert.Equal(new[] { "Ann" }, Users.LoadAll().Select(u => u.Firstname));
        }

        [Fact]
        public void Users_GetTipUsersAccounts_GivesNoneThenUsersThenTipAccounts()
        {
            // The list is expected to start with a "<None>" entry, then users with AccountID -1,
            // then type 7 accounts with UserID -1. The type 1 debtor must not appear.
            int ann = User("Ann", "Lee");
            int jar = Add("SdAccounts", new { Name = "Tip Jar", AccountTypeID = 7 });
            Add("SdAccounts", new { Name = "Debtor", AccountTypeID = 1 });

            var tips = Users.GetTipUsersAccounts();

            Assert.Equal(new[] { "<None>", "Ann Lee", "Tip Jar" }, tips.Select(t => t.Name));
            Assert.Equal((ann, -1), (tips[1].UserID, tips[1].AccountID));
            Assert.Equal((-1, jar), (tips[2].UserID, tips[2].AccountID));
        }

        [Fact]
        public void Terminal_GetPOSTerminals_And_SavePosTerminalInfo()
        {
            // The Terminal 1 row, which has no TermNo, and the inactive Admin row are both
            // expected to be left out of the list.
            int bar = Add("SdPosTerminals", new { TermName = "Bar", TermNo = "2" });
            Add("SdPosTerminals", new { TermName = "Terminal 1" });
            Add("SdPosTerminals", new { TermName = "Admin", IsActive = false });
            Add("SdPosTerminals", new { TermName = "Deck", TermNo = "3" });

            Assert.Equal(new[] { "Bar", "Deck" }, Terminal.GetPOSTerminals().Select(t => t.TermName));

            // The quote in "Thank's" checks that the text is saved as given. FooterProForma was
            // never set and must come back as an empty string. Saving an unknown terminal id must
            // return false.
            Assert.True(Terminal.SavePosTerminalInfo(new Terminal.POSTerminal { POSTerminalID = bar, PrintRaw = true, FooterInvoice = "Thank's", ChequeRaplacementID = 4 }));
            var saved = Terminal.GetPOSTerminals().First(t => t.PosTerminalID == bar);
            Assert.Equal((true, "Thank's", "", 4), (saved.PrintRaw, saved.FooterInvoice, saved.FooterProForma, saved.ChequeReplacementID));
            Assert.False(Terminal.SavePosTerminalInfo(new Terminal.POSTerminal { POSTerminalID = 999 }));
        }

        [Fact]
        public void Tables_GetPredefinedTables_GivesVenueTables()
        {
            Add("SdPredefinedTables", new { Name = "Patio 1" });

            Assert.Equal("Patio 1", Assert.Single(Tables.GetPredefinedTables()).Name);
        }

        [Fact]
        public void ActivityLog_AddPosActivity_PrefixesTabNameAndCovers()
        {
            // The Tab helper sets Covers to 2, which shows up in the expected prefix. With tab 0
            // the text is stored unchanged with a NULL PosTabID, and COUNT(*) comes back as a
            // long, hence 1L.
            int user = User();
            int tab = Tab("Window", user);

            ActivityLog.AddPosActivity(" - Moved", tab, user);
            ActivityLog.AddPosActivity("Till opened", 0, user);

            Assert.Equal("Table : Window   Covers : 2 - Moved", Run("SELECT Description FROM SdActivityLog WHERE PosTabID=$1", tab));
            Assert.Equal(1L, Run("SELECT COUNT(*) FROM SdActivityLog WHERE Description='Till opened' AND PosTabID IS NULL"));
        }
    }
}
