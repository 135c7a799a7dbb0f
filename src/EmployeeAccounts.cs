/*
 * Thin entry points for staff account handling. Checks pass straight to PosEmployeeAccount, while
 * both table operations first load the POS tab by ID. An activity entry is logged only when the
 * change succeeds.
 */
using System.Collections.Generic;
using SdlUtils;
using SdlUtils.Structs;

namespace StandalonePOS
{
   public class EmployeeAccounts
   {
      public static bool AllowEmployeeAccount( int pUserID )
      {
         return PosEmployeeAccount.AllowEmployeeAccount( pUserID );
      }

      public static bool IsStaffAcc( int pAccountID )
      {
         return PosEmployeeAccount.IsStaffAcc( pAccountID );
      }

      public static decimal GetStaffAmount( int pProductID, decimal pAmountPrice, int pQty, int pPOSTabID, 
                                                int pStorageAreaID, int pAccountID )
      {
         // The product is looked up from its ID before the staff price is worked out.
         return PosEmployeeAccount.GetStaffAmount( SdhProducts.GetProduct( pProductID ), pAmountPrice, 
            pQty, pPOSTabID, pStorageAreaID, pAccountID );
      }

      public static bool ApplyStaffAmountToTable( int pPOSTabID, int pActiveUserID )
      {
         SdhPosTab P_Tab = new SdhPosTab();
         P_Tab.Load( pPOSTabID );

         bool P_AmtApplied = PosEmployeeAccount.ApplyStaffAmountToTable( P_Tab, pActiveUserID);

         if( P_AmtApplied )
         {
            SdlActivityLog.AddActivity( "User chose to apply the staff rate to existing table transactions.", SdlUtils.Enums.ActivityCategory.POS,
                pPOSTabID, pActiveUserID );
         }

         return P_AmtApplied;
      }

      public static bool AllocateTableToAccount( int pPOSTabID, int pAccountID, string pName, 
                                                     int pActiveUserID )
      {
         SdhPosTab P_Tab = new SdhPosTab();
         P_Tab.Load( pPOSTabID );

         // The tab is moved onto the account and detached from any contact and rooms before it is
         // saved.
         P_Tab.AccountID = pAccountID;
         // A tab named "Table 4" allocated to "Staff A" becomes "Table 4 - (Staff A)". The log
         // entry shows this new name.
         P_Tab.Name += " - (" + pName + ")";
         P_Tab.ContactID = -1;
         P_Tab.Rooms = new List<int>();

         // Save returns an array whose first element is the success flag.
         bool P_TabAlloc = (bool)P_Tab.Save()[0];

         if( P_TabAlloc )
         {
            SdlActivityLog.AddActivity("Allocated table '" + P_Tab.Name + "' to the employee account of " + pName, 
                SdlUtils.Enums.ActivityCategory.POS, pPOSTabID, pActiveUserID);
         }

         return P_TabAlloc;
      }
   }
}
