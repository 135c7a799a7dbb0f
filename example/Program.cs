/*
 * Seeds the database over a direct Npgsql connection with one venue, user, terminal, category,
 * tax, product and cash payment type, keeping the ids that the inserts return. It then runs the
 * POS calls in order: CreateTable, SaveNewTransaction, AddPOSPayment, GetTransactions and
 * CloseTable. Each call after CreateTable uses the tab's PosTabID, and the item uses the seeded
 * ids, so the seeding block must run first.
 */
using System;
using Npgsql;
using SdlUtils;
using SdlUtils.Enums;
using StandalonePOS;

// Opens a tab, sells an item on it, pays it in cash and closes it with an invoice, on a fresh
// database made from stubs/tsql.sql and src/Database/schema.sql.
class Program
{
    /// <summary>
    /// Appends " RETURNING *" so ExecuteScalar gives the first column of the inserted row, which is
    /// taken as the new id. This relies on each table's first column being an integer key. The
    /// values bind, in order, to $1, $2 and so on as unnamed parameters.
    /// </summary>
    static int Add(NpgsqlConnection pConnection, string pSql, params object[] pValues)
    {
        using (NpgsqlCommand lCommand = new NpgsqlCommand(pSql + " RETURNING *", pConnection))
        {
            foreach (object lValue in pValues)
            {
                lCommand.Parameters.Add(new NpgsqlParameter { Value = lValue });
            }
            return Convert.ToInt32(lCommand.ExecuteScalar());
        }
    }

    static void Main()
    {
        int lUserID, lProductID, lTaxID, lCategoryID;
        // POS_DB, when set, is an Npgsql connection string; otherwise the database pos on the
        // local Unix socket is used.
        using (NpgsqlConnection lConnection = new NpgsqlConnection(Environment.GetEnvironmentVariable("POS_DB") ?? "Host=/var/run/postgresql;Database=pos"))
        {
            lConnection.Open();
            Add(lConnection, "INSERT INTO SdlVenues (CurrencySymbol) VALUES ($1)", "R");
            // AuthApps 1 is the value of Enumerators.AppsEnum.PointOfSale.
            lUserID = Add(lConnection, "INSERT INTO SdlUsers (Firstname, Lastname, AuthApps) VALUES ($1, $2, $3)", "Ann", "Lee", 1);
            Add(lConnection, "INSERT INTO SdPosTerminals (TermName, TermNo) VALUES ($1, $2)", "Bar", "1");
            lCategoryID = Add(lConnection, "INSERT INTO SdlProductTypes (Name) VALUES ($1)", "Drinks");
            lTaxID = Add(lConnection, "INSERT INTO SdlTaxes (Name, Percentage) VALUES ($1, $2)", "VAT", 15.0);
            lProductID = Add(lConnection, "INSERT INTO SdlProducts (Name, ProductTypeID) VALUES ($1, $2)", "Beer", lCategoryID);
            // The payment below passes PaymentTypeID 1 rather than an id returned here.
            Add(lConnection, "INSERT INTO SdlPaymentTypes (Description) VALUES ($1)", "Cash");
        }

        SdhPosTab lTab = Tables.CreateTable(new SdhPosTab { Name = "Table 4", Covers = 2, UserID = lUserID });
        Console.WriteLine("CreateTable: tab " + lTab.PosTabID);

        // Amount is set by hand to Quantity times UnitPrice: 2 × 25 = 50.
        SdhTransaction lItem = new SdhTransaction(TransactionTypes.Item)
        {
            PosTabID = lTab.PosTabID, Comments = "Beer", CategoryID = lCategoryID, Tax1ID = lTaxID,
            Quantity = 2, UnitPrice = 25m, Amount = 50m, DateEffective = DateTime.Now
        };
        Console.WriteLine("SaveNewTransaction: " + Transactions.SaveNewTransaction(ref lItem, -1, -1, lProductID, -1, true, lUserID));

        // Tendered 60 less Change 10 leaves 50, the item's Amount.
        POSResponseStruct lPaid = Transactions.AddPOSPayment(new POSPaymentStruct
        {
            PosTabID = lTab.PosTabID, PosTabUserID = lUserID, PaymentTypeID = 1, Tendered = 60m, Change = 10m
        }, lUserID);
        Console.WriteLine("AddPOSPayment: " + lPaid.Result + " " + lPaid.ResponseMessage);

        foreach (Transactions.Transaction lLine in Transactions.GetTransactions(lTab.PosTabID, false))
        {
            // For a line of 2 at 25 with a total of 50, this prints "  Beer         2 x    25.00 =
            // 50.00". The description is left-aligned in 10 characters, and the amounts are
            // right-aligned in 8 with two decimals.
            Console.WriteLine("  {0,-10} {1,3} x {2,8:0.00} = {3,8:0.00}", lLine.Description, lLine.Quantity, lLine.UnitPrice, lLine.Total);
        }

        Console.WriteLine("CloseTable with invoice: " + Tables.CloseTable(lTab, lUserID, true, " - Closed"));
    }
}
