/*
 * Loads and saves the contact details attached to a takeout tab. GetTakeOutContact reads one
 * contact row directly from the shared contact table. SaveTakeOutContact writes the details back
 * through SdlContact and then links the saved contact to the POS tab. Tabs that came from an
 * online order are not touched by the save.
 */
using System;
using SdlUtils;
using DatabaseHandlers;
using DatabaseHandlers.DatabaseInterface;
using System.Data.Common;


namespace StandalonePOS
{
    public class TakeOuts
    {
        /// <summary>
        /// When pOnlineOrderID is greater than 0, the contact is taken from that online order and
        /// pContactID is ignored. If no row matches, an empty TakeOutContact is returned instead of
        /// null.
        /// </summary>
        public static TakeOutContact GetTakeOutContact(int pContactID, int pOnlineOrderID)
        {
            TakeOutContact contact = new TakeOutContact();
            try
            {
                string SQL = " SELECT C.ContactID,T.TitleID,C.Firstname,C.Lastname,C.TelNumberCell,C.EmailAddress,C.PersonalAuth FROM " + SdlCache.GetSharedTableName("SdContacts") + " C  LEFT OUTER JOIN " + SdlCache.GetSharedTableName("SdlTitles") + " T ON T.TitleID=C.TitleID WHERE C.ContactID=";
                if (pOnlineOrderID > 0)
                {
                    SQL += "(SELECT OnlineOrders.ContactID FROM OnlineOrders WHERE OnlineOrders.OrderID = " + pOnlineOrderID.ToString() + ")";
                }
                else
                {
                    SQL += pContactID.ToString();
                }

                using (IDatabase dbConn = DatabaseHandler.GetDatabaseHandler())
                {
                    dbConn.CreateCommand(SQL);
                    dbConn.SetCommandTimeout(0);
                    using (DbDataReader R = dbConn.ExecuteReader())
                    {
                        // fieldIndex is pre-incremented, so fields are read in select-list order 0
                        // to 6. A new column must be added to the select and read in the same
                        // position.
                        Int32 fieldIndex = 0;
                        if (R.Read())
                        {
                            contact = new TakeOutContact();
                            contact.ContactID = dbConn.SQLGetId(R, fieldIndex);
                            contact.TitleID = dbConn.SQLGetId(R, ++fieldIndex);
                            contact.FirstName = dbConn.SQLGetString(R, ++fieldIndex);
                            contact.LastName = dbConn.SQLGetString(R, ++fieldIndex);
                            contact.CellNo = dbConn.SQLGetString(R, ++fieldIndex);
                            contact.Email = dbConn.SQLGetString(R, ++fieldIndex);
                            contact.PersonalAuth = dbConn.SQLGetBoolean(R, ++fieldIndex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load POS takeout contact", ex);
            }
            return contact;
        }

        /// <summary>
        /// Returns false without saving when the tab belongs to an online order. Otherwise it loads
        /// the existing contact by ID, overwrites the editable fields, and saves it.
        /// </summary>
        public static bool SaveTakeOutContact(int pPosTabID, int pActiveUserID, TakeOutContact pContact)
        {
            bool result = false;
            try
            {
                SdhPosTab posTab = new SdhPosTab();
                posTab.Load(pPosTabID);

                if (posTab.OnlineOrderID > 0)
                {
                    return false;
                }

                SdlContact cont = new SdlContact();
                cont.Load(pContact.ContactID);
                cont.TitleID = pContact.TitleID;
                cont.Firstname = pContact.FirstName;
                cont.Lastname = pContact.LastName;
                cont.TelNumberCell = pContact.CellNo;
                cont.EmailAddress = pContact.Email;
                // One consent value sets both PersonalAuth and GuestConsent, so the two stay equal
                // after every save from here.
                cont.PersonalAuth = cont.GuestConsent = pContact.PersonalAuth;
                result = cont.Save(pActiveUserID);

                if (result && posTab.OnlineOrderID <= 0)
                {
                    posTab.ContactID = cont.ContactID;
                    // Only a saved contact is linked; the return then reflects the tab save.
                    result = (bool)posTab.Save()[0];
                }
            }
            catch (Exception ex)
            {
                // Failures while loading or saving the tab or the contact are wrapped with the
                // cause kept as inner exception.
                throw new Exception("Could not save POS takeout contact", ex);
            }
            return result;
        }
    }
}
