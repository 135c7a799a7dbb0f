-- The tables and columns that the data layer's SQL and the library stand-ins use (PostgreSQL).
-- Load stubs/tsql.sql first: it enables citext. Text that is searched or compared by name is citext.

CREATE TABLE SdlVenues (
    VenueID serial PRIMARY KEY,
    PromptReason boolean NOT NULL DEFAULT FALSE,
    AllocateSupervisorPaymentsToWaiter boolean NOT NULL DEFAULT FALSE,
    CurrencySymbol text,
    DefaultRateNameID int,
    DefaultScaleProductID int,
    NightsBridgeBBID text,
    ActiveOutsInPOS boolean NOT NULL DEFAULT FALSE,
    RemoteResHost text,
    RemoteResPort int,
    ESDActive boolean NOT NULL DEFAULT FALSE,
    ESDDeviceID int
);

CREATE TABLE SdAccounts (
    AccountID serial PRIMARY KEY,
    AccountNumber citext,
    Name citext,
    AccountTypeID int,
    CreditLimit numeric NOT NULL DEFAULT 0,
    HasCreditLimit boolean NOT NULL DEFAULT FALSE,
    BlockPOS boolean NOT NULL DEFAULT FALSE,
    IsDebtor boolean NOT NULL DEFAULT TRUE,
    IsActive boolean NOT NULL DEFAULT TRUE
);

CREATE TABLE SdlTitles (
    TitleID serial PRIMARY KEY,
    Title text
);

CREATE TABLE SdContacts (
    ContactID serial PRIMARY KEY,
    TitleID int,
    Firstname citext,
    Lastname citext,
    TelNumberCell text,
    EmailAddress text,
    PersonalAuth boolean NOT NULL DEFAULT FALSE,
    GuestConsent boolean NOT NULL DEFAULT FALSE,
    BlockFromPOS boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE OnlineOrders (
    OrderID serial PRIMARY KEY,
    ContactID int
);

CREATE TABLE SdlUsers (
    UserID serial PRIMARY KEY,
    Firstname text,
    Lastname text,
    LoginPassword text,
    IsActive boolean NOT NULL DEFAULT TRUE,
    IsSuperUser boolean NOT NULL DEFAULT FALSE,
    AuthApps int NOT NULL DEFAULT 0,
    AllowEmployeeAccount boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SdlProductTypes (
    ProductTypeID serial PRIMARY KEY,
    Name text,
    Description text,
    IsActive boolean NOT NULL DEFAULT TRUE,
    PlateControl boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SdlSubCategories (
    SubCategoryID serial PRIMARY KEY,
    Name text,
    Description text,
    ProductTypeID int,
    OnlineOrderingDisplayIndex int NOT NULL DEFAULT 0,
    IsActive boolean NOT NULL DEFAULT TRUE
);

CREATE TABLE SdlProducts (
    ProductID serial PRIMARY KEY,
    Name text,
    Description text,
    ProductTypeID int,
    SubCategoryID int,
    SubCategoryID2 int,
    SubCategoryID3 int,
    SubCategoryID4 int,
    SubCategoryID5 int,
    CategoryID2 int,
    CategoryID3 int,
    CategoryID4 int,
    CategoryID5 int,
    IsActive boolean NOT NULL DEFAULT TRUE,
    IsStockItem boolean NOT NULL DEFAULT FALSE,
    IsSmallProduct boolean NOT NULL DEFAULT FALSE,
    NeverSold boolean NOT NULL DEFAULT FALSE,
    IsRecipe boolean NOT NULL DEFAULT FALSE,
    OnlySoldSmallerUnits boolean NOT NULL DEFAULT FALSE,
    IsPortioned boolean NOT NULL DEFAULT FALSE,
    SoldViaScale boolean NOT NULL DEFAULT FALSE,
    IsBulkProduct boolean NOT NULL DEFAULT FALSE,
    IsAccommodation boolean NOT NULL DEFAULT FALSE,
    MasterProductID int,
    PortionedProductID int,
    SmallUnitsProductID int,
    ScaleProductID int,
    MeasurementTypeID int,
    SalesQuantity numeric NOT NULL DEFAULT 0,
    SellingOptions int
);

CREATE TABLE SdlRecipes (
    ProductID int NOT NULL,
    IngredientProductID int NOT NULL,
    Quantity numeric NOT NULL
);

CREATE TABLE SdStock (
    ProductID int NOT NULL,
    StorageAreaID int NOT NULL,
    Quantity numeric NOT NULL DEFAULT 0,
    CostPrice numeric NOT NULL DEFAULT 0,
    PRIMARY KEY (ProductID, StorageAreaID)
);

CREATE TABLE SdStockLoss (
    StockLossID serial PRIMARY KEY,
    TransactionID int,
    ProductID int,
    StorageAreaID int,
    SalesDepartmentID int,
    PosTabID int,
    Quantity int,
    Reason text,
    DateCreated timestamp NOT NULL DEFAULT now()
);

CREATE TABLE SdlRateNames (
    RateNameID serial PRIMARY KEY,
    Name text,
    IsPackage boolean NOT NULL DEFAULT FALSE,
    IsPOS boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SdlLevies (
    LevyID serial PRIMARY KEY,
    Name text,
    IsActive boolean NOT NULL DEFAULT TRUE,
    AccomOnly boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SdlTaxes (
    TaxID serial PRIMARY KEY,
    Name text,
    Label text,
    Percentage double precision NOT NULL DEFAULT 0,
    IsActive boolean NOT NULL DEFAULT TRUE,
    RuleDays int NOT NULL DEFAULT 0,
    RulePercentage double precision NOT NULL DEFAULT 0,
    RuleActive boolean NOT NULL DEFAULT FALSE,
    RuleInclPackages boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SdlPaymentTypes (
    PaymentTypeID serial PRIMARY KEY,
    Description text
);

CREATE TABLE SdlExpenseTypes (
    ExpenseTypeID serial PRIMARY KEY,
    Description text,
    IsTaxable boolean NOT NULL DEFAULT FALSE,
    Tax1ID int
);

CREATE TABLE SdlPaymentDevices (
    PaymentDeviceID serial PRIMARY KEY,
    Name text,
    DeviceType int NOT NULL DEFAULT 0,
    HostAddress text,
    Port int
);

CREATE TABLE SdPredefinedTables (
    PredefinedTableID serial PRIMARY KEY,
    Name text
);

CREATE TABLE SdlPOSVoidReasons (
    POSVoidReasonID serial PRIMARY KEY,
    POSVoidReason text,
    IsActive boolean NOT NULL DEFAULT TRUE
);

CREATE TABLE SdlDiscountReasons (
    DiscountReasonID serial PRIMARY KEY,
    DiscountReason text,
    IsActive boolean NOT NULL DEFAULT TRUE
);

CREATE TABLE SdPosTerminals (
    PosTerminalID serial PRIMARY KEY,
    TermName text,
    TermNo text,
    IsActive boolean NOT NULL DEFAULT TRUE,
    ChequeReplacementID int,
    ExcludeResSystem boolean NOT NULL DEFAULT FALSE,
    IgnorePrintWarnings boolean NOT NULL DEFAULT FALSE,
    TableQuickClose boolean NOT NULL DEFAULT FALSE,
    ShowGratuityInvoice boolean NOT NULL DEFAULT FALSE,
    ShowGratuityProForma boolean NOT NULL DEFAULT FALSE,
    ShowSignatureProForma boolean NOT NULL DEFAULT FALSE,
    ShowSignatureInvoice boolean NOT NULL DEFAULT FALSE,
    FooterInvoice text,
    FooterProForma text,
    PrintRaw boolean NOT NULL DEFAULT FALSE
);

-- A terminal's categories and the storage area each sells from.
CREATE TABLE SxTerminalCategories (
    PosTerminalID int NOT NULL,
    CategoryID int NOT NULL,
    StorageAreaID int
);

CREATE TABLE SdPosTabs (
    PosTabID serial PRIMARY KEY,
    Name citext,
    Covers int NOT NULL DEFAULT 0,
    UserID int,
    DateCreated timestamp,
    Closed boolean NOT NULL DEFAULT FALSE,
    Closed_Date timestamp,
    Closed_UserID int,
    HeldByUserID int,
    OpenTerminalID text,
    AccountID int,
    ContactID int,
    OnlineOrderID int,
    ExternalAccountID int,
    ExternalReservationID int,
    CNOrigPosTabID int,
    BuyerAddress text,
    BuyerLPONumber text,
    BuyerRegName text,
    BuyerTaxAccName text,
    BuyerTPIN text
);

CREATE TABLE SdTransactions (
    TransactionID serial PRIMARY KEY,
    TransactionType int,
    PosTabID int,
    UserID int,
    Originator_UserID int,
    ChargedByUserID int,
    Comments text,
    POSComment text,
    ProcessMessage text,
    DateCreated timestamp,
    DateEffective timestamp,
    ProductID int,
    CategoryID int,
    Quantity smallint NOT NULL DEFAULT 0,
    UnitPrice numeric NOT NULL DEFAULT 0,
    Amount numeric NOT NULL DEFAULT 0,
    AmountInclLevies numeric NOT NULL DEFAULT 0,
    CostPrice numeric NOT NULL DEFAULT 0,
    CashChangeAmount numeric NOT NULL DEFAULT 0,
    Tax1ID int,
    Tax1 numeric NOT NULL DEFAULT 0,
    Tax1Perc double precision NOT NULL DEFAULT 0,
    TaxLabel text,
    IsLongStay boolean NOT NULL DEFAULT FALSE,
    LevyID int,
    ExpenseTypeID int,
    PaymentTypeID int,
    PaymentDeviceID int,
    CreditCardReference text,
    POSTerminalID text,
    RateNameID int,
    PosRateRuleID int,
    StorageAreaID int,
    SalesDepartmentID int,
    AccountID int,
    ContactID int,
    ReservationID int,
    Conf_ReservationID int,
    OriginalReservationID int,
    Room_ProductID int,
    Tip_UserID int,
    Tip_AccountID int,
    Modifier_TransactionID int,
    ModifierExpenseTranID int,
    RecipeCredit_TransactionID int,
    Cancel_TransactionID int,
    CancelReason text,
    InvoiceID int,
    MonthEndID int,
    Pastel_ExportID int,
    SalesReconID int,
    IsCashSale boolean NOT NULL DEFAULT FALSE,
    IsPrePaid boolean NOT NULL DEFAULT FALSE,
    IsTransferred boolean NOT NULL DEFAULT FALSE,
    IsPOSPrinted boolean NOT NULL DEFAULT FALSE,
    IsPOSDouble boolean NOT NULL DEFAULT FALSE,
    HasBeenPlated boolean NOT NULL DEFAULT FALSE,
    StockUpdated boolean NOT NULL DEFAULT FALSE,
    StockExcluded boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SdInvoices (
    InvoiceID serial PRIMARY KEY,
    Comments text,
    BuyerAddress text,
    BuyerLPONumber text,
    BuyerRegName text,
    BuyerTaxAccName text,
    BuyerTPIN text,
    UserID int,
    DateCreated timestamp,
    IsCancelled boolean NOT NULL DEFAULT FALSE,
    CancelReason text
);

CREATE TABLE SxInvoiceTransaction (
    InvoiceID int NOT NULL,
    TransactionID int NOT NULL,
    IsCancelled boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SdActivityLog (
    ActivityID serial PRIMARY KEY,
    Description text,
    CategoryID int,
    PosTabID int,
    UserID int,
    DateCreated timestamp NOT NULL DEFAULT now()
);

CREATE TABLE SdReservations (
    ReservationID serial PRIMARY KEY,
    ContactID int,
    Account_ContactID int,
    ProductID int,
    GroupName text,
    DateArrival timestamp,
    DateDepart timestamp,
    ReservationStatusID int,
    IsConference boolean NOT NULL DEFAULT FALSE,
    IsConfRoom boolean NOT NULL DEFAULT FALSE,
    IsActive boolean NOT NULL DEFAULT TRUE,
    POSBlock boolean NOT NULL DEFAULT FALSE,
    IsTentative boolean NOT NULL DEFAULT FALSE,
    Other_AccountID int,
    Agent_AccountID int,
    Agent2_AccountID int
);

CREATE TABLE SxReservationContacts (
    ReservationID int NOT NULL,
    ContactID int NOT NULL,
    HaveAccount boolean NOT NULL DEFAULT FALSE
);

CREATE TABLE SxReservationBillAccounts (
    ReservationID int NOT NULL,
    ContactID int,
    AccountID int
);

-- Products booked on a stay, and whether the till has processed them.
CREATE TABLE SdReservationProducts (
    ReservationID int NOT NULL,
    ProductID int NOT NULL,
    IsPOSPrinted boolean NOT NULL DEFAULT FALSE,
    BlockPOS boolean NOT NULL DEFAULT FALSE
);
