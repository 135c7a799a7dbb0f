/*
 * Writes POS activity entries. When a tab ID is given, the message is prefixed with that tab's
 * name and covers, read straight from the database by ID.
 */
using DatabaseHandlers;
using SdlUtils;
using SdlUtils.Enums;

namespace StandalonePOS
{
   public class ActivityLog
   {
      public static void AddPosActivity( string pLog, int pPosTabID, int pUserID )
      {
         string logStr = "";
         //// Log the activity to the Activity Log
         if( pPosTabID > 0 )
         {
            logStr += getPosTabName( pPosTabID );
         }

         // No separator is added, so the result reads like "Table : Bar 2   Covers : 4" followed
         // directly by pLog.
         logStr += pLog;

         // Add the activity
         SdlActivityLog.AddActivity( logStr, ActivityCategory.POS, pPosTabID, pUserID );
      }

      private static string getPosTabName( int pPosTabID )
      {
         string posTabLogStr = "";
         string sql = "SELECT Name, Covers" +
                     " FROM SdPosTabs" +
                     " WHERE PosTabID = " + pPosTabID.ToString();

         using (DatabaseInterface.IDatabase DB = DatabaseHandler.GetDatabaseHandler())
         {
            DB.CreateCommand( sql );

            using (System.Data.Common.DbDataReader Reader = DB.ExecuteReader())
            {
               // Only the first row is used. An unknown tab ID leaves the prefix empty.
               if (Reader.Read())
               {
                  // Add in the name and covers of the Pos tab to the log string
                  posTabLogStr += "Table : ";
                  posTabLogStr += DB.SQLGetString( Reader, 0 );
                  posTabLogStr += "   Covers : " + DB.SQLGetId( Reader, 1 ).ToString();
               }
            }
         }

         return posTabLogStr;
      }
   }
}
