/*
 * Collects the guests and accounts that POS charges can be posted to for active, arrived
 * reservations, and answers two yes/no questions about reservations. LoadPOSPostReservations runs
 * one joined query and turns each row into zero or more ReserTagInfo entries. Conference
 * reservations also pull in their bill accounts through a second query.
 * CheckIfReservationProductsExist filters the unprocessed products of a reservation against the
 * product cache. IsTableReservationsTentative checks a set of reservation IDs for the tentative
 * flag. All of them read SdlCache, so the cache must be loaded before they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseHandlers;
using DatabaseHandlers.DatabaseInterface;
using SBase;
using System.Data;
using System.Data.Common;
using SdlUtils;
using StandalonePOS.RemoteReservations;
using SdlUtils.Structs;

namespace StandalonePOS
{
    public class Reservations
    {
        /// <summary>
        /// Returns one tag per postable party, in room-name order. Entries can be the other
        /// account, either agent, the reservation contact, or conference bill accounts. Pass
        /// pFilterResID greater than 0 to limit the result to one reservation. pCountProductsString
        /// is spliced straight into the select list to add per-party product counts.
        /// </summary>
        public static List<ReserTagInfo> LoadPOSPostReservations(int pFilterResID, string pCountProductsString)
        {
            List<ReserTagInfo> ReserTags = new List<ReserTagInfo>();

            try
            {
                // The reader is read by column index, so the select order is fixed: 0
                // ReservationID, 1 IsConference, 2 product name, 3 description, 4 arrival, 5
                // departure, 6 ContactID, 7 Other_AccountID, 8 Agent_AccountID, 9
                // Agent2_AccountID, 10 GroupName, 11 first name, 12 last name, 13 to 16 block
                // flags for other, agent, agent2 and contact, 17 Account_ContactID. Inserting a
                // column shifts every index below.
                String SQL = "SELECT SdReservations.ReservationID,SdReservations.IsConference,SdlProducts.Name,SdlProducts.Description,";
                SQL += "SdReservations.DateArrival,SdReservations.DateDepart,SxReservationContacts.ContactID,SdReservations.Other_AccountID,";
                SQL += "SdReservations.Agent_AccountID,SdReservations.Agent2_AccountID,";
                SQL += "SdReservations.GroupName,(SELECT " + SdlCache.GetSharedTableName("SdContacts") + ".Firstname FROM " + SdlCache.GetSharedTableName("SdContacts") + " ";
                SQL += "WHERE " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID=SxReservationContacts.ContactID),(SELECT " + SdlCache.GetSharedTableName("SdContacts") + ".Lastname FROM " + SdlCache.GetSharedTableName("SdContacts") + " ";
                SQL += "WHERE " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID=SxReservationContacts.ContactID),(SELECT BlockPOS FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WHERE AccountID = SdReservations.Other_AccountID) AS BlockOtherFromPOS,";
                SQL += "(SELECT BlockPOS FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WHERE AccountID = SdReservations.Agent_AccountID) AS BlockAgentFromPOS,";
                SQL += "(SELECT BlockPOS FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WHERE AccountID = SdReservations.Agent2_AccountID) AS BlockAgent2FromPOS,";
                // pCountProductsString follows Account_ContactID directly, so it must start with a
                // comma. Its columns land at index 18 onward, where the code reads the counts at
                // 18, 19, 20 and 21.
                SQL += "(SELECT BlockFromPOS FROM " + SdlCache.GetSharedTableName("SdContacts") + " WHERE ContactID = SdReservations.ContactID) AS BlockContactFromPOS,SdReservations.Account_ContactID" + pCountProductsString + " ";
                SQL += "FROM SdReservations INNER JOIN SxReservationContacts ON SxReservationContacts.ReservationID=SdReservations.ReservationID ";
                SQL += "FULL OUTER JOIN SdlProducts ON SdlProducts.ProductID=SdReservations.ProductID ";
                SQL += "WHERE SdReservations.IsActive=" + DatabaseHandler.SQLBoolean(true) + " ";
                SQL += "AND SdReservations.IsConfRoom=" + DatabaseHandler.SQLBoolean(false) + " AND SdReservations.POSBlock=" + DatabaseHandler.SQLBoolean(false) + " ";
                SQL += "AND SdReservations.IsTentative=" + DatabaseHandler.SQLBoolean(false) + " ";
                // Only active reservations are kept that are not conference rooms, not POS-blocked
                // and not tentative. A non-conference reservation also needs its reservation
                // contact to be marked HaveAccount, while conferences pass regardless.
                SQL += "AND (SdReservations.IsConference=" + DatabaseHandler.SQLBoolean(true) + " OR (SdReservations.IsConference=" + DatabaseHandler.SQLBoolean(false) + " AND SxReservationContacts.HaveAccount=" + DatabaseHandler.SQLBoolean(true) + ")) ";
                // With ActiveOutsInPOS set, checked-out reservations stay postable alongside
                // arrived ones; otherwise only arrived ones are returned.
                if (SdlCache.ActiveVenue.ActiveOutsInPOS)
                {
                    SQL += "AND (SdReservations.ReservationStatusID=" + ((int)(SdhReservationStatus.ResStatus.Arrived)).ToString() + " OR SdReservations.ReservationStatusID=" + ((int)(SdhReservationStatus.ResStatus.CheckedOut)).ToString() + ") ";
                }
                else
                {
                    SQL += "AND SdReservations.ReservationStatusID=" + ((int)(SdhReservationStatus.ResStatus.Arrived)).ToString() + " ";
                }
                if (pFilterResID > 0)
                {
                    SQL += "AND SdReservations.ReservationID=" + pFilterResID.ToString() + " ";
                }
                // Numeric room names are left-padded with zeros to 21 characters so they sort by
                // value: "9" becomes twenty zeros plus "9" and sorts before "10". Other names
                // compare on their first 21 characters.
                SQL += " " +
                " ORDER BY Case When IsNumeric(SdlProducts.Name) = 1 then Right(Replicate('0',21) + SdlProducts.Name, 21) " +
                " When IsNumeric(SdlProducts.Name) = 0 then Left(SdlProducts.Name + Replicate('',21), 21) Else SdlProducts.Name End";

                Int32 ResID;
                bool IsConference;
                String Room;
                DateTime Arrival, Departure;
                // This instance is only a placeholder; every branch below assigns a fresh
                // ReserTagInfo before adding it.
                ReserTagInfo rti = new ReserTagInfo();
                // The join yields one row per reservation contact. The first row of a reservation
                // emits the account and agent tags, and later rows add only contact tags.
                List<Int32> ResIDList = new List<Int32>();

                using (IDatabase db = DatabaseHandler.GetDatabaseHandler())
                {
                    db.CreateCommand(SQL);

                    using (DbDataReader R = db.ExecuteReader())
                    {
                        while (R.Read())
                        {
                            rti = new ReserTagInfo();
                            ResID = db.SQLGetId(R, 0);
                            IsConference = db.SQLGetBoolean(R, 1);
                            Room = db.SQLGetString(R, 2).Trim() + " - " + db.SQLGetString(R, 3).Trim();
                            Arrival = db.SQLGetDateTime(R, 4);
                            Departure = db.SQLGetDateTime(R, 5);

                            // First row for this reservation: account, agent, contact and, for
                            // conferences, bill-account tags are built here. Repeat rows go to the
                            // else branch at the end.
                            if (!ResIDList.Contains(ResID))
                            {
                                ResIDList.Add(ResID);
                                String TempSQL;

                                if (IsConference)
                                {
                                    // For conferences, column 14 (the agent's block flag) gates
                                    // all the account, agent and contact tags below. The
                                    // bill-account lookup after this block runs either way.
                                    if (!db.SQLGetBoolean(R, 14))
                                    {
                                        // Column 7 is Other_AccountID and column 8 is
                                        // Agent_AccountID; values of 0 or less mean no account is
                                        // set.
                                        Int32 Account_ID = db.SQLGetId(R, 7);
                                        Int32 Agent_ID = db.SQLGetId(R, 8);


                                        if (Agent_ID > 0)
                                        {
                                            rti = new ReserTagInfo();
                                            rti.ResID = ResID;
                                            rti.IsConference = IsConference;
                                            rti.Room = "Conference";
                                            rti.Arrival = Arrival;
                                            rti.Departure = Departure;
                                            rti.ContactID = db.SQLGetId(R, 6);
                                            rti.AccountID = Agent_ID;
                                            rti.Name = SdlAccount.GetName(rti.AccountID).Trim();
                                            if (!string.IsNullOrEmpty(pCountProductsString))
                                            {
                                                rti.ProductCount = db.SQLGetId(R, 20);
                                            }

                                            ReserTags.Add(rti);
                                        }

                                        // When the other account equals the agent, it is not added
                                        // a second time. The contact check below still runs
                                        // whenever an other account exists.
                                        if (Account_ID > 0)
                                        {
                                            if (Account_ID != Agent_ID)
                                            {
                                                rti = new ReserTagInfo();
                                                rti.ResID = ResID;
                                                rti.IsConference = IsConference;
                                                rti.Room = "Conference";
                                                rti.Arrival = Arrival;
                                                rti.Departure = Departure;
                                                rti.ContactID = db.SQLGetId(R, 6);
                                                rti.AccountID = Account_ID;
                                                rti.Name = SdlAccount.GetName(rti.AccountID).Trim();
                                                if (!string.IsNullOrEmpty(pCountProductsString))
                                                {
                                                    rti.ProductCount = db.SQLGetId(R, 21);
                                                }

                                                ReserTags.Add(rti);
                                            }

                                            // A separate contact tag, named from columns 11 and
                                            // 12, is added only when the account's contact (17)
                                            // differs from the reservation contact (6). This
                                            // avoids a second entry for the same person.
                                            if (db.SQLGetId(R, 17) != db.SQLGetId(R, 6))
                                            {
                                                rti = new ReserTagInfo();
                                                rti.ResID = ResID;
                                                rti.IsConference = IsConference;
                                                rti.Room = "Conference";
                                                rti.Arrival = Arrival;
                                                rti.Departure = Departure;
                                                rti.ContactID = db.SQLGetId(R, 6);
                                                rti.AccountID = -1;
                                                rti.Name = db.SQLGetString(R, 11).Trim() + " " + db.SQLGetString(R, 12).Trim();
                                                if (!string.IsNullOrEmpty(pCountProductsString))
                                                {
                                                    rti.ProductCount = db.SQLGetId(R, 18);
                                                }

                                                ReserTags.Add(rti);
                                            }
                                        }
                                        else
                                        {
                                            // Without an other account, the reservation contact is
                                            // offered directly unless that contact is blocked from
                                            // POS (column 16).
                                            if (!db.SQLGetBoolean(R, 16))
                                            {
                                                rti = new ReserTagInfo();
                                                rti.ResID = ResID;
                                                rti.IsConference = IsConference;
                                                rti.Room = "Conference";
                                                rti.Arrival = Arrival;
                                                rti.Departure = Departure;
                                                rti.ContactID = db.SQLGetId(R, 6);
                                                rti.AccountID = -1;
                                                rti.Name = db.SQLGetString(R, 11).Trim() + " " + db.SQLGetString(R, 12).Trim();
                                                if (!string.IsNullOrEmpty(pCountProductsString))
                                                {
                                                    rti.ProductCount = db.SQLGetId(R, 18);
                                                }

                                                ReserTags.Add(rti);
                                            }
                                        }
                                    }

                                    // Reads the conference bill accounts and keeps a row when
                                    // either its contact or its account is not blocked from POS.
                                    // ResID is rendered with SQLSetIdParm rather than ToString.
                                    TempSQL = "SELECT S.ContactID,S.AccountID FROM SxReservationBillAccounts S WHERE S.ReservationID=" + ResID.SQLSetIdParm() + " ";
                                    TempSQL += "AND (S.ContactID IN (SELECT ContactID FROM " + SdlCache.GetSharedTableName("SdContacts") + " C WHERE C.ContactID=S.ContactID AND BlockFromPOS=" + DatabaseHandler.SQLBoolean(false) + ") OR ";
                                    TempSQL += "S.AccountID IN (SELECT AccountID FROM " + SdlCache.GetSharedTableName("SdAccounts") + " A WHERE A.AccountID=S.AccountID AND BlockPOS=" + DatabaseHandler.SQLBoolean(false) + "))";

                                    // A separate handler is opened because the outer reader on db
                                    // is still open while these rows are read.
                                    using (IDatabase dbb = DatabaseHandler.GetDatabaseHandler())
                                    {
                                        dbb.CreateCommand(TempSQL);

                                        using (DbDataReader RR = dbb.ExecuteReader())
                                        {
                                            while (RR.Read())
                                            {
                                                rti = new ReserTagInfo
                                                {
                                                    ResID = ResID,
                                                    IsConference = IsConference,
                                                    Room = "Conference",
                                                    Arrival = Arrival,
                                                    Departure = Departure,
                                                    ContactID = db.SQLGetId(RR, 0),
                                                    AccountID = db.SQLGetId(RR, 1)
                                                };

                                                // An account name wins. Failing that, the contact is
                                                // looked up and named "First - Last". If neither
                                                // exists, the tag is still added with Name left
                                                // unset.
                                                if (rti.AccountID > 0)
                                                {
                                                    rti.Name = SdlAccount.GetName(rti.AccountID).Trim();
                                                }
                                                else if (rti.ContactID > 0)
                                                {
                                                    SdlContact c = SdlContact.getContact(rti.ContactID);
                                                    if (c != null)
                                                    {
                                                        rti.Name = c.Firstname + " - " + c.Lastname;
                                                    }
                                                }

                                                ReserTags.Add(rti);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-conference reservations: the other account is added when
                                    // set and not blocked (column 13). Its product count comes
                                    // from column 20.
                                    if (db.SQLGetId(R, 7) > 0 && !db.SQLGetBoolean(R, 13))
                                    {
                                        rti = new ReserTagInfo();
                                        rti.ResID = ResID;
                                        rti.IsConference = IsConference;
                                        rti.Room = Room;
                                        rti.Arrival = Arrival;
                                        rti.Departure = Departure;
                                        rti.ContactID = -1;
                                        rti.AccountID = db.SQLGetId(R, 7);
                                        rti.Name = SdlAccount.GetName(rti.AccountID).Trim();
                                        if (!string.IsNullOrEmpty(pCountProductsString))
                                        {
                                            rti.ProductCount = db.SQLGetId(R, 20);
                                        }

                                        ReserTags.Add(rti);
                                    }
                                    // The agent is skipped when it matches the other account or is
                                    // blocked (column 14), which avoids a duplicate tag for one
                                    // account.
                                    if (db.SQLGetId(R, 8) > 0 && db.SQLGetId(R, 7) != db.SQLGetId(R, 8) && !db.SQLGetBoolean(R, 14))
                                    {
                                        rti = new ReserTagInfo();
                                        rti.ResID = ResID;
                                        rti.IsConference = IsConference;
                                        rti.Room = Room;
                                        rti.Arrival = Arrival;
                                        rti.Departure = Departure;
                                        rti.ContactID = -1;
                                        rti.AccountID = db.SQLGetId(R, 8);
                                        rti.Name = SdlAccount.GetName(rti.AccountID).Trim();
                                        if (!string.IsNullOrEmpty(pCountProductsString))
                                        {
                                            rti.ProductCount = db.SQLGetId(R, 19);
                                        }

                                        ReserTags.Add(rti);
                                    }
                                    // Agent 2 is skipped when it repeats either earlier account or
                                    // is blocked (column 15). For example, other 5, agent 5,
                                    // agent2 5 yields a single tag for account 5.
                                    if (db.SQLGetId(R, 9) > 0 && db.SQLGetId(R, 9) != db.SQLGetId(R, 7) && db.SQLGetId(R, 9) != db.SQLGetId(R, 8) && !db.SQLGetBoolean(R, 15))
                                    {
                                        rti = new ReserTagInfo();
                                        rti.ResID = ResID;
                                        rti.IsConference = IsConference;
                                        rti.Room = Room;
                                        rti.Arrival = Arrival;
                                        rti.Departure = Departure;
                                        rti.ContactID = -1;
                                        rti.AccountID = db.SQLGetId(R, 9);
                                        rti.Name = SdlAccount.GetName(rti.AccountID).Trim();
                                        if (!string.IsNullOrEmpty(pCountProductsString))
                                        {
                                            rti.ProductCount = db.SQLGetId(R, 21);
                                        }

                                        ReserTags.Add(rti);
                                    }
                                    // The reservation contact gets its own tag with AccountID -1
                                    // unless blocked. The room shown is "name - description" from
                                    // columns 2 and 3.
                                    if (!db.SQLGetBoolean(R, 16))
                                    {
                                        rti = new ReserTagInfo();
                                        rti.ResID = ResID;
                                        rti.IsConference = IsConference;
                                        rti.Room = Room;
                                        rti.Arrival = Arrival;
                                        rti.Departure = Departure;
                                        rti.ContactID = db.SQLGetId(R, 6);
                                        rti.AccountID = -1;

                                        if (!string.IsNullOrEmpty(pCountProductsString))
                                        {
                                            rti.ProductCount = db.SQLGetId(R, 18);
                                        }

                                        rti.Name = db.SQLGetString(R, 11).Trim() + " " + db.SQLGetString(R, 12).Trim();

                                        ReserTags.Add(rti);

                                    }
                                }
                            }
                            else
                            {
                                // Each further contact row of a reservation already seen adds a
                                // contact-only tag. Unlike the first row, this branch checks no
                                // block flag.
                                rti = new ReserTagInfo();
                                rti.ResID = ResID;
                                rti.IsConference = IsConference;
                                rti.Room = Room;
                                rti.Arrival = Arrival;
                                rti.Departure = Departure;
                                rti.ContactID = db.SQLGetId(R, 6);
                                rti.AccountID = -1;
                                if (!string.IsNullOrEmpty(pCountProductsString))
                                {
                                    rti.ProductCount = db.SQLGetId(R, 18);
                                }
                                if (IsConference)
                                {
                                    rti.Room = "Conference";
                                }
                                rti.Name = db.SQLGetString(R, 11).Trim() + " " + db.SQLGetString(R, 12).Trim();

                                ReserTags.Add(rti);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, from building the query to reading rows, surfaces as this wrapper
                // with the cause as inner exception.
                throw new Exception("Could not find reservations", ex);
            }

            return ReserTags;
        }

        /// <summary>
        /// Returns true only when the reservation has at least one unprocessed product that is
        /// still eligible for POS and is non-accommodation. Any exception along the way yields
        /// false rather than propagating.
        /// </summary>
        public static bool CheckIfReservationProductsExist(int pResID)
        {
            try
            {
                List<SdlUtils.Structs.ReservationProductDetails> unprocessedProducts = SdlUtils.SdhPosTab.GetResUnProcessedProducts(pResID, -1, -1);

                if (!SdlCache.ListIsNullOrEmpty<SdlUtils.Structs.ReservationProductDetails>(unprocessedProducts))
                {
                    // A product stays eligible when it is tied to a reservation, not yet
                    // POS-printed, not blocked, and matches an active cached product that is not
                    // NeverSold. That product must also be a small product or not restricted to
                    // smaller units.
                    unprocessedProducts = unprocessedProducts.Where(rr => (rr.ReservationID > 0 && rr.IsPOSPrinted == false && rr.BlockPOS == false && SdlCache.Products.Any(a => a.ProductID == rr.ProductID && a.IsActive == true && a.NeverSold == false && (a.IsSmallProduct || (a.IsSmallProduct == false && a.OnlySoldSmallerUnits == false))))).ToList();

                    // The accommodation check runs only on the filtered list, so an unprinted room
                    // charge alone never makes this true.
                    if (!SdlCache.ListIsNullOrEmpty<SdlUtils.Structs.ReservationProductDetails>(unprocessedProducts) && unprocessedProducts.Any(resProd => SdlCache.IsNonAccommodation(resProd.ProductID)))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true if any of the given reservations is tentative. A null or empty list is
        /// false, and IDs with no matching row are ignored.
        /// </summary>
        public static bool IsTableReservationsTentative(List<int> pResIDs)
        {
            if (pResIDs == null || pResIDs.Count <= 0)
            {
                return false;
            }
            bool result = false;

            string SQL = "SELECT IsTentative FROM SdReservations WHERE ReservationID IN ( ";
            // The IDs are joined into the IN list, so [3, 7] becomes "IN ( 3 , 7 )".
            for (int i = 0; i < pResIDs.Count; ++i)
            {
                if (i > 0)
                {
                    SQL += " , ";
                }
                SQL += pResIDs[i].ToString();
            }
            SQL += " )";

            using (IDatabase db = DatabaseHandler.GetDatabaseHandler())
            {
                db.CreateCommand(SQL);
                using (DbDataReader dr = db.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The loop keeps reading after a match; one tentative row is enough to
                        // make the result true.
                        if (db.SQLGetBoolean(dr, 0))
                        {
                            result = true;
                        }
                    }
                }
            }

            return result;
        }
    }
}
