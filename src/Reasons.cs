/*
 * Loads active void or discount reasons from the database into ID and name pairs for the POS.
 */
using System;
using System.Collections.Generic;
using DatabaseHandlers;

namespace StandalonePOS
{
   /// <summary>
   /// Public fields, not properties, hold the loaded ID and name.
   /// </summary>
   public class Reason
   {
      public int ReasonID;
      public string ReasonName;
   }

   public class Reasons
   {
      public static List<Reason> LoadAll( bool pVoidReason )
      {
         List<Reason> reasonList = new List<Reason>();

         try
         {
            // pVoidReason picks both the column pair and the table: true queries SdlPOSVoidReasons
            // and false queries SdlDiscountReasons. Column 0 is always the ID and column 1 the
            // name.
            string sql = "SELECT " + ( pVoidReason ? "POSVoidReasonID, POSVoidReason" : "DiscountReasonID, DiscountReason" ) +
                            " FROM " + ( pVoidReason ? "SdlPOSVoidReasons" : "SdlDiscountReasons" );
            sql += " WHERE IsActive=" + DatabaseHandler.SQLBoolean( true );

            using ( DatabaseInterface.IDatabase DB = DatabaseHandler.GetDatabaseHandler() )
            {
               DB.CreateCommand( sql );

               using ( System.Data.Common.DbDataReader Reader = DB.ExecuteReader() )
               {
                  // When no rows match, the list stays empty. A failure is rethrown wrapped.
                  if ( Reader.HasRows )
                  {
                     while ( Reader.Read() )
                     {
                        Reason loadedReason = new Reason();

                        loadedReason.ReasonID = DB.SQLGetId( Reader, 0 );
                        loadedReason.ReasonName = DB.SQLGetString( Reader, 1 );

                        reasonList.Add( loadedReason );
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
            throw new Exception("Could not load the reasons", ex);
         }

         return reasonList;
      }
   }
}
