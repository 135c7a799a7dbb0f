/*
 * Exercises how transaction lines on one tab are saved, listed, paid, tipped, discounted, edited
 * and voided, including card charges sent to a local test terminal. It also covers the stock that
 * voids and quantity edits put back or write off. The constructor seeds a venue, the Cash and Card
 * payment types, a 15% VAT tax, the Discount (5) and Gratuity (26) expense types, users ann and
 * bob, and ann's tab "T". Results are read back with raw SQL through Col and Live.
 */
using SdlUtils;
using SdlUtils.Enums;
using Xunit;

namespace StandalonePOS.Tests
{
    public class TransactionsTests : Db
    {
        /// <summary>
        /// Set in the constructor, so each test starts with its own users and tab.
        /// </summary>
        private readonly int ann, bob, tab;

        public TransactionsTests()
        {
            Add("SdlVenues", new { CurrencySymbol = "R" });
            Add("SdlPaymentTypes", new { Description = "Cash" });
            Add("SdlPaymentTypes", new { Description = "Card" });
            // Both expense types carry this 15% tax, and the gratuity and discount tax amounts
            // below are worked from it as a tax-inclusive share.
            int vat = Add("SdlTaxes", new { Name = "VAT", Label = "V", Percentage = 15.0 });
            Add("SdlExpenseTypes", new { ExpenseTypeID = 5, Description = "Discount", IsTaxable = true, Tax1ID = vat });
            Add("SdlExpenseTypes", new { ExpenseTypeID = 26, Description = "Gratuity", Tax1ID = vat });
            ann = User("Ann", "Lee");
            bob = User("Bob", "Ray");
            tab = Tab("T", ann);
        }

        /// <summary>
        /// Registers a payment device that points at the given test terminal's loopback port, with
        /// the device type the caller passes.
        /// </summary>
        private static int Device(LineServer terminal, int type) =>
            Add("SdlPaymentDevices", new { Name = "Card", DeviceType = type, HostAddress = "127.0.0.1", Port = terminal.Port });

        /// <summary>
        /// Unboxing requires the exact stored type, so T must match the column (for example short
        /// for Quantity), or the cast throws.
        /// </summary>
        private static T Col<T>(string column, int id) => (T)Run($"SELECT {column} FROM SdTransactions WHERE TransactionID=$1", id);

        /// <summary>
        /// array_agg yields NULL when no row matches, which the pattern turns into an empty list.
        /// The ids come in ascending order, and where is pasted into the SQL as written.
        /// </summary>
        private static List<int> Live(int tab, string where = "TRUE") =>
            Run($"SELECT array_agg(TransactionID ORDER BY TransactionID) FROM SdTransactions WHERE PosTabID=$1 AND Cancel_TransactionID IS NULL AND {where}", tab) is int[] ids ? ids.ToList() : new List<int>();

        [Fact]
        public void SaveNewTransaction_SavesAnItemSale()
        {
            var item = new SdhTransaction(TransactionTypes.Item) { PosTabID = tab, Comments = "Beer", Quantity = 2, UnitPrice = 20m, Amount = 40m };

            Assert.True(Transactions.SaveNewTransaction(ref item, -1, -1, 7, -1, true, ann));

            // The 7 passed in becomes the line's ProductID, and the item sale is stored as a cash
            // sale owned by ann.
            Assert.Equal((7, 40m, true, ann), (Col<int>("ProductID", item.TransactionID), Col<decimal>("Amount", item.TransactionID), Col<bool>("IsCashSale", item.TransactionID), Col<int>("UserID", item.TransactionID)));
        }

        [Fact]
        public void SaveNewTransaction_ChargesThroughSocketTerminal_AddsItsTip_FailsWhenNotConnected()
        {
            using var terminal = new CardTerminal();
            int device = Device(terminal, 1);
            // The 5 tip added by the terminal must come back as a separate Gratuity line beside
            // the payment, whose reference is "CT000001".
            terminal.AddTipToNext(5m);
            var payment = new SdhTransaction(TransactionTypes.Sale) { PosTabID = tab, Amount = 50m, PaymentDeviceID = device, PaymentTypeID = 2 };

            Assert.True(Transactions.SaveNewTransaction(ref payment, -1, -1, -1, 2, true, ann));
            Assert.Equal("CT000001", Col<string>("CreditCardReference", payment.TransactionID));
            Assert.Equal(5m, Run("SELECT Amount FROM SdTransactions WHERE ExpenseTypeID=26 AND PosTabID=$1", tab));

            terminal.DeclineNext();
            var declined = new SdhTransaction(TransactionTypes.Sale) { PosTabID = tab, Amount = 9m, PaymentDeviceID = device, PaymentTypeID = 2 };
            Assert.False(Transactions.SaveNewTransaction(ref declined, -1, -1, -1, 2, true, ann));

            // The disposed terminal leaves a port with nothing listening, so this save also
            // returns false; only the first payment and its tip stay live.
            var gone = new CardTerminal();
            gone.Dispose();
            Run("UPDATE SdlPaymentDevices SET Port=$1", gone.Port);
            Assert.False(Transactions.SaveNewTransaction(ref declined, -1, -1, -1, 2, true, ann));
            Assert.Equal(2, Live(tab).Count);
        }

        [Fact]
        public void GetTransactions_GivesLinesCommentsAndAllocations()
        {
            int tab = Add("SdPosTabs", new { PosTabID = 40000, Name = "Big", UserID = ann, Covers = 2, DateCreated = DateTime.Now });
            int guest = Add("SdContacts", new { Firstname = "Gus", Lastname = "Moe" });
            int stay = Add("SdReservations", new { ContactID = guest });
            int acc = Add("SdAccounts", new { Name = "Bar Co" });
            Add("SdTransactions", new { PosTabID = tab, Comments = "Steak", Quantity = (short)1, UnitPrice = 90m, Amount = 90m, POSComment = "Rare\nNo salt", DateCreated = DateTime.Now });
            Add("SdTransactions", new { PosTabID = tab, Comments = "Beer", Quantity = (short)2, UnitPrice = 20m, Amount = 40m, ReservationID = stay, DateCreated = DateTime.Now.AddMinutes(-5) });
            Add("SdTransactions", new { PosTabID = tab, Comments = "Wine", Quantity = (short)1, UnitPrice = 30m, Amount = 30m, AccountID = acc, DateCreated = DateTime.Now.AddMinutes(1) });

            var open = Transactions.GetTransactions(tab, false);

            // Lines are ordered by DateCreated, so Beer leads. Each POSComment line becomes its
            // own row after its item, and allocations to a guest or account come last.
            Assert.Equal(new[] { "Beer", "Steak", "Rare", "No salt", "Wine", "Allocated To : Gus Moe", "Allocated To : Bar Co" }, open.Select(t => t.Description));
            // Comment rows carry TransactionID -2 and allocation rows -1, and an allocation's
            // Total is the negated amount, e.g. -40 for the beer charged to the stay.
            Assert.Equal((2, -2, -1), (open[0].Quantity, open[2].TransactionID, open[5].TransactionID));
            Assert.Equal((-40m, -30m), (open[5].Total, open[6].Total));

            Tables.CloseTable(Tables.Load(tab), ann, false, "");
            // After closing, the closed view returns the same rows.
            Assert.Equal(open.Select(t => t.Description), Transactions.GetTransactions(tab, true).Select(t => t.Description));
        }

        [Fact]
        public void AddPOSPayment_CashIsSavedNegativeWithChange_AndGratuityGoesToTipOwner()
        {
            var result = Transactions.AddPOSPayment(new POSPaymentStruct { PosTabID = tab, PosTabUserID = ann, PaymentTypeID = 1, Tendered = 100m, Change = 20m, Gratuity = 10m, TipUserID = bob }, ann);

            Assert.True(result.Result);
            int pay = Live(tab, "PaymentTypeID=1").Single();
            // Tendered 100 with 20 change is stored as one payment of −80, with the change kept in
            // CashChangeAmount.
            Assert.Equal((-80m, 20m, "Cash"), (Col<decimal>("Amount", pay), Col<decimal>("CashChangeAmount", pay), Col<string>("Comments", pay)));
            int tip = Live(tab, "ExpenseTypeID=26").Single();
            // The 10 gratuity goes to bob, with tax-inclusive VAT of 10 × 15 / 115 = 1.304, stored
            // as 1.30.
            Assert.Equal((10m, bob, 1.30m, "V"), (Col<decimal>("Amount", tip), Col<int>("Tip_UserID", tip), Col<decimal>("Tax1", tip), Col<string>("TaxLabel", tip)));
        }

        [Fact]
        public void AddPOSPayment_CardThroughTerminal_DeclinedGivesMessage()
        {
            using var terminal = new CardTerminal();
            int device = Device(terminal, 2);
            var card = new POSPaymentStruct { PosTabID = tab, PosTabUserID = ann, PaymentTypeID = 2, PaymentDeviceID = device, Tendered = 60m };

            Assert.True(Transactions.AddPOSPayment(card, ann).Result);
            int paid = Live(tab).Single();
            // The card tender of 60 is stored as −60 with the terminal's reference.
            Assert.Equal(("CT000001", -60m), (Col<string>("CreditCardReference", paid), Col<decimal>("Amount", paid)));

            terminal.DeclineNext();
            var declined = Transactions.AddPOSPayment(card, ann);
            // A decline returns this message and adds no line.
            Assert.Equal((false, "Could not process credit card transaction !"), (declined.Result, declined.ResponseMessage));
            Assert.Single(Live(tab));
        }

        [Fact]
        public void AddPOSGratuity_FixedOrPercentageOfBalance_WithTaxAndOwner()
        {
            Line(tab, 255m);
            int jar = Add("SdAccounts", new { Name = "Jar", AccountTypeID = 7 });

            Assert.True(Transactions.AddPOSGratuity(new POSTenderedStruct { Amount = 12.345m }, tab, "2", bob));
            Assert.True(Transactions.AddPOSGratuity(new POSTenderedStruct { Percentage = 10m, TipAccountID = jar }, tab, "2", bob));

            var tips = Live(tab, "ExpenseTypeID=26");
            // 12.345 is stored as 12.35, so the midpoint rounds up, with tax 12.35 × 15 / 115 =
            // 1.61. With no tip user given, the tip goes to tab owner ann, and bob is recorded as
            // charging it.
            Assert.Equal((12.35m, 1.61m, ann, bob), (Col<decimal>("Amount", tips[0]), Col<decimal>("Tax1", tips[0]), Col<int>("Tip_UserID", tips[0]), Col<int>("ChargedByUserID", tips[0])));
            // The 10% is taken of the balance including the first tip: (255 + 12.35) × 0.10 =
            // 26.735, stored as 26.74.
            Assert.Equal((26.74m, jar, "2"), (Col<decimal>("Amount", tips[1]), Col<int>("Tip_AccountID", tips[1]), Col<string>("POSTerminalID", tips[1])));
        }

        [Fact]
        public void AddPOSDiscount_SavesNegativeLineWithReason_AndMarksNonProductLinesPrinted()
        {
            Line(tab, 200m);
            int tip = Add("SdTransactions", new { PosTabID = tab, Amount = 5m, ExpenseTypeID = 26 });

            Assert.True(Transactions.AddPOSDiscount(new POSTenderedStruct { Amount = 23m }, tab, "1", ann, "Regular"));
            Assert.True(Transactions.AddPOSDiscount(new POSTenderedStruct { Percentage = 10m }, tab, "1", ann, ""));

            var discounts = Live(tab, "ExpenseTypeID=5");
            // The fixed discount is stored as −23 with the reason as its comment, and its tax is
            // −(23 × 15 / 115) = −3.
            Assert.Equal((-23m, "Regular", -3m), (Col<decimal>("Amount", discounts[0]), Col<string>("Comments", discounts[0]), Col<decimal>("Tax1", discounts[0])));
            // 10% of the current balance, 200 + 5 − 23 = 182, gives −18.20, and "Discount" is the
            // comment when no reason is given.
            Assert.Equal((-18.20m, "Discount"), (Col<decimal>("Amount", discounts[1]), Col<string>("Comments", discounts[1])));
            Assert.True(Col<bool>("IsPOSPrinted", tip));

            // With the expense type made non-taxable, the next discount carries no tax.
            Run("UPDATE SdlExpenseTypes SET IsTaxable=FALSE WHERE ExpenseTypeID=5");
            Transactions.AddPOSDiscount(new POSTenderedStruct { Amount = 10m }, tab, "1", ann, "");
            Assert.Equal(0m, Col<decimal>("Tax1", Live(tab, "ExpenseTypeID=5").Last()));
        }

        [Fact]
        public void EditPOSTransactions_PriceEditKeepsSign_QuantityEditReturnsStockOrLogsLoss()
        {
            int beer = Add("SdlProducts", new { Name = "Beer" });
            int sale = Line(tab, 40m, qty: 2);
            int credit = Line(tab, -10m);
            int printed = Add("SdTransactions", new { PosTabID = tab, ProductID = beer, StorageAreaID = 4, Quantity = (short)5, UnitPrice = 10m, Amount = 50m, IsPOSPrinted = true });
            int twice = Add("SdTransactions", new { PosTabID = tab, ProductID = beer, StorageAreaID = 4, Quantity = (short)5, UnitPrice = 10m, Amount = 50m, IsPOSPrinted = true });
            int dbl = Add("SdTransactions", new { PosTabID = tab, Quantity = (short)1, UnitPrice = 10m, Amount = 10m, IsPOSDouble = true });
            // A quantity edit also sends its value as Percentage and a price edit as Amount, both
            // inside Tendered.
            POSEditTransStruct Edit(bool qty, decimal value, params int[] ids) =>
                new POSEditTransStruct { TranIDs = ids.ToList(), IsQty = qty, NewVal = value, PosTabID = tab, Tendered = qty ? new POSTenderedStruct { Percentage = value } : new POSTenderedStruct { Amount = value } };

            Assert.True(Transactions.EditPOSTransactions(Edit(false, -15m, sale, credit), true, ann));
            // The −15 sets the size and each line keeps its own sign: the sale becomes 2 × 15 =
            // 30, and the credit stays at −15.
            Assert.Equal((15m, 30m, -15m), (Col<decimal>("UnitPrice", sale), Col<decimal>("Amount", sale), Col<decimal>("Amount", credit)));

            Assert.True(Transactions.EditPOSTransactions(Edit(true, 3m, printed), true, ann));
            // Cutting the printed line from 5 to 3 with stock return gives 3 × 10 = 30 and puts 2
            // units back in area 4.
            Assert.Equal(((short)3, 30m, 2m), (Col<short>("Quantity", printed), Col<decimal>("Amount", printed), Run("SELECT Quantity FROM SdStock WHERE ProductID=$1 AND StorageAreaID=4", beer)));

            Assert.True(Transactions.EditPOSTransactions(Edit(true, 1m, twice), false, ann));
            // Without stock return, the cut from 5 to 1 is logged as a loss of 4.
            Assert.Equal(4, Run("SELECT Quantity FROM SdStockLoss WHERE TransactionID=$1", twice));

            Assert.False(Transactions.EditPOSTransactions(Edit(true, 0m, dbl), true, ann));
            // Editing the double line to 0 is refused, and its quantity stays 1.
            Assert.Equal((short)1, Col<short>("Quantity", dbl));
        }

        [Fact]
        public void EditPosPaymentTransaction_ChangesPaymentType()
        {
            int pay = Add("SdTransactions", new { PosTabID = tab, Amount = -50m, PaymentTypeID = 1, Comments = "Cash" });

            Assert.True(Transactions.EditPosPaymentTransaction(pay, 2, tab, ann));

            // Both the payment type and the comment switch to Card, and the log names the change
            // after the tab header.
            Assert.Equal((2, "Card"), (Col<int>("PaymentTypeID", pay), Col<string>("Comments", pay)));
            Assert.Equal("Table : T   Covers : 2User changed payment type from Cash to Card", Run("SELECT Description FROM SdActivityLog"));
        }

        [Fact]
        public void VoidPOSUnprocessed_CancelsUnprintedLinesAndModifiers_HandsBackPrinted()
        {
            int soup = Line(tab, 40m);
            int extra = Add("SdTransactions", new { PosTabID = tab, Comments = "Extra", Amount = 5m, Modifier_TransactionID = soup });
            int steak = Line(tab, 90m, printed: true);

            var lines = Transactions.GetPosUnprocessedTransactions(false, tab);
            // With true, only unprinted lines come back: soup and its modifier, not the printed
            // steak.
            Assert.Equal(new[] { soup, extra }, Transactions.GetPosUnprocessedTransactions(true, tab).Select(t => t.TransactionID));

            var result = Transactions.VoidPOSUnprocessed(lines.Where(t => t.TransactionID != extra).ToList(), tab, ann, 0);

            // The modifier is left out of the void list yet is cancelled with soup. The printed
            // steak is handed back in Trans and stays live, leaving a balance of 90.
            Assert.Equal(steak, Assert.Single(result.Trans).TransactionID);
            Assert.Equal(new[] { steak }, Live(tab));
            Assert.Equal(90m, Tables.GetTabBalanceFromDatabase(tab));
        }

        [Fact]
        public void VoidPOSTransactions_PutsStockBackByRecipe_OrLogsLoss_AndReEnterIntoStock()
        {
            int spirits = Add("SdlProductTypes", new { Name = "Spirits" });
            int term = Add("SdPosTerminals", new { TermName = "Bar", TermNo = "1" });
            Add("SxTerminalCategories", new { PosTerminalID = term, CategoryID = spirits, StorageAreaID = 9 });
            int chips = Add("SdlProducts", new { Name = "Chips" });
            Add("SdlProducts", new { Name = "Service" });
            int rum = Add("SdlProducts", new { Name = "Rum", ProductTypeID = spirits, IsStockItem = true });
            int mojito = Add("SdlProducts", new { Name = "Mojito", IsRecipe = true });
            // A mojito uses 2 rum, and the terminal maps the Spirits type to storage area 9.
            Add("SdlRecipes", new { ProductID = mojito, IngredientProductID = rum, Quantity = 2m });
            int cocktail = Add("SdTransactions", new { PosTabID = tab, ProductID = mojito, StorageAreaID = 1, Quantity = (short)3, Amount = 90m, IsPOSPrinted = true });
            int bottle = Add("SdTransactions", new { PosTabID = tab, ProductID = rum, StorageAreaID = 1, Quantity = (short)1, Amount = 40m, IsPOSPrinted = true });
            int topping = Add("SdTransactions", new { PosTabID = tab, ProductID = rum, StorageAreaID = 1, Quantity = (short)1, Amount = 5m, ModifierExpenseTranID = bottle });
            var lines = new SdhTransaction().LoadTransactions("WHERE TransactionID IN (" + cocktail + "," + bottle + ")");

            Assert.True(Transactions.ReEnterIntoStock(lines));
            // A chips line, neither a stock item nor a recipe, gives false.
            Assert.False(Transactions.ReEnterIntoStock(new List<SdhTransaction> { new SdhTransaction { ProductID = chips } }));
            Assert.True(Transactions.VoidPOSTransactions(lines, "", "Spilt", true, tab, ann, term, ann, 0));

            // Area 9 ends with 6 rum (3 mojitos × 2) and area 1 with 2. Every line is cancelled,
            // including the bottle's topping modifier, which was not in the list.
            Assert.Equal(6m, Run("SELECT Quantity FROM SdStock WHERE ProductID=$1 AND StorageAreaID=9", rum));
            Assert.Equal(2m, Run("SELECT Quantity FROM SdStock WHERE ProductID=$1 AND StorageAreaID=1", rum));
            Assert.Empty(Live(tab));
            Assert.NotNull(Run("SELECT Cancel_TransactionID FROM SdTransactions WHERE TransactionID=$1", topping));

            int chip = Add("SdTransactions", new { PosTabID = tab, ProductID = chips, StorageAreaID = 1, Quantity = (short)2, Amount = 20m, IsPOSPrinted = true });
            Assert.True(Transactions.VoidPOSTransactions(new SdhTransaction().LoadTransactions("WHERE TransactionID=" + chip), "", "Burnt", false, tab, ann, term, bob, 0));
            // Voiding without stock return writes a loss of 2 chips with the reason "Burnt".
            Assert.Equal(("Burnt", 2), ((string)Run("SELECT Reason FROM SdStockLoss"), (int)Run("SELECT Quantity FROM SdStockLoss")));
        }
    }
}
