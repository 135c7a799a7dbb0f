/*
 * Builds a SQL query for active, POS-enabled debtor accounts and adds available credit from the
 * debtor ageing list. GetAccounts filters by account type and search text, reads rows in a fixed
 * column order and works out TotalAvail for each account. GetAccountCreditLimit checks the account
 * ID before handing off the credit check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseHandlers;
using SdlUtils;

namespace StandalonePOS
{
   public class Accounts
   {
      /// <summary>
      /// Returns accounts ordered by name. A pAccTypeFilter of -1 means no type filter, and
      /// pStaffOnly replaces that filter entirely. Any failure is rethrown wrapped.
      /// </summary>
      public static List<Account> GetAccounts( List<string> pSearchVals, int pAccTypeFilter, bool pStaffOnly )
      {
         List<Account> accountList = new List<Account>();

         try
         {
            string sql = "SELECT AccountNumber,Name,AccountID,CreditLimit,HasCreditLimit FROM " + SdlCache.GetSharedTableName( "SdAccounts" ) +
                     " WHERE BlockPos="  + DatabaseHandler.SQLBoolean( false ) +
                     " AND IsDebtor=" + DatabaseHandler.SQLBoolean( true ) +
                     " AND IsActive=" + DatabaseHandler.SQLBoolean( true );

            // Staff mode limits results to housekeeping accounts. Otherwise hotel client accounts
            // are excluded, whatever pAccTypeFilter says.
            if (pStaffOnly)
            {
               sql += " AND AccountTypeID=" + ((int)PosAccountType.HotelHousekeeping).ToString();
            }
            else
            {
                if( pAccTypeFilter != -1 )
                {
                    sql += " AND AccountTypeID=" + pAccTypeFilter.ToString();
                }
                sql += " AND AccountTypeID <> " + ( (int) PosAccountType.HotelClient ).ToString();
            }

            // Every search value matches either column as a substring, and all values are OR'd in
            // one group, so ["ab","cd"] gives ( Name LIKE '%ab%' OR AccountNumber LIKE '%ab%' OR
            // Name LIKE '%cd%' OR AccountNumber LIKE '%cd%').
            if ((pSearchVals != null) && (pSearchVals.Count > 0))
            {
               sql += " AND (";

               for (int i = 0; i < pSearchVals.Count; ++i)
               {
                  // Single quotes are doubled so a value such as it's stays inside the SQL
                  // literal. A null entry becomes an empty pattern.
                  string searchVal = ( pSearchVals[i] ?? "" ).Replace( "'", "''" );

                  if (i == 0)
                  {
                     sql += " Name LIKE '%" + searchVal + "%' OR AccountNumber LIKE '%" + searchVal + "%'";
                  }
                  else
                  {
                     sql += " OR Name LIKE '%" + searchVal + "%' OR AccountNumber LIKE '%" + searchVal + "%'";
                  }
               }

               sql += ")";
            }

            sql += " ORDER BY Name";

            // The ageing list is fetched once so that each account is matched in memory.
            List<SdlUtils.Structs.DebtorAgeing> debtors = SdhDebtor.GetDebtorAgeingDebtors();

            using (DatabaseInterface.IDatabase DB = DatabaseHandler.GetDatabaseHandler())
            {
               DB.CreateCommand( sql );

               using (System.Data.Common.DbDataReader Reader = DB.ExecuteReader())
               {
                  while (Reader.Read())
                  {
                     Account loadedAccount = new Account();

                     // The ordinal follows the SELECT column order, so the two must change
                     // together.
                     int ordinal = 0;
                     loadedAccount.AccountNumber = DB.SQLGetString( Reader, ordinal++ ).Trim();
                     loadedAccount.Name = DB.SQLGetString( Reader, ordinal++ );
                     loadedAccount.AccountID = DB.SQLGetId( Reader, ordinal++ );
                     loadedAccount.CreditLimit = DB.SQLGetDecimal( Reader, ordinal++ );
                     loadedAccount.HasCreditLimit = DB.SQLGetBoolean( Reader, ordinal++ );

                     //find the ageing amount as well
                     if( loadedAccount.HasCreditLimit && debtors != null && debtors.Count > 0 )
                     {
                        // The accountID > 0 check below treats a result without a positive account
                        // ID as having no ageing entry.
                        SdlUtils.Structs.DebtorAgeing ageing = debtors.FirstOrDefault( D => D.accountID == loadedAccount.AccountID );

                        if( ageing.accountID > 0 )
                        {
                           loadedAccount.BalanceAvail = ageing.balance;
                        }
                     }

                     // A 1000 limit with a 250 aged balance gives TotalAvail 750. Accounts without
                     // a limit report 0 for all three figures.
                     if( loadedAccount.HasCreditLimit )
                     {
                        loadedAccount.TotalAvail = loadedAccount.CreditLimit - loadedAccount.BalanceAvail;
                     }
                     else
                     {
                        loadedAccount.CreditLimit = 0;
                        loadedAccount.BalanceAvail = 0;
                        loadedAccount.TotalAvail = 0;
                     }

                     accountList.Add( loadedAccount );
                  }
               }
            }
         }
         catch (Exception ex)
         {
            throw new Exception( "Could not load Employee Accounts", ex );
         }

         return accountList;
      }

      /// <summary>
      /// Returns false for non-positive IDs without a lookup. Otherwise it returns
      /// CreditLimitExceeded's answer for pTotal.
      /// </summary>
      public static bool GetAccountCreditLimit( int pAccountID, decimal pTotal = 0 )
      {
         if (pAccountID <= 0)
         {
            return false;
         }
         return SdlAccount.CreditLimitExceeded( pAccountID, pTotal );
      }
   }
}
