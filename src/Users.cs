/*
 * Loads the till's users and builds the list of tip targets. LoadAll reads active users from the
 * store, filters them again in memory and maps each to a User. GetTipUsersAccounts works from the
 * cache instead, listing active users and then active accounts of type 7 behind a placeholder
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;

namespace StandalonePOS
{
    public class Users
    {
       public static List<User> LoadAll()
        {
            var returnList = new List<User>();
            try
            {
                var _users = SdlUsers.LoadAll("WHERE IsActive=" +
                                          DatabaseHandlers.DatabaseHandler.SQLBoolean(true));
                if (_users == null || _users.Count <= 0)
                {
                    // An empty or null result gives an empty list, never null.
                    return returnList;
                }

                // Keeps users that are active, whose login password is not exactly "CRS"
                // (case-sensitive), and whose AuthApps has the PointOfSale flag; the bitwise AND
                // is non-zero only when that flag is set.
                _users = _users.Where(u =>
                    (u.IsActive && string.Compare(u.LoginPassword, "CRS", false) != 0 &&
                     Convert.ToBoolean(
                         (u.AuthApps & Enumerators.AppsEnum.PointOfSale))))
                     .ToList();

                returnList = _users.Select(u => mapToClass(u)).ToList();
            }
            catch (Exception ex)
            {
                // Any failure here, including in the filter or mapping, surfaces as this exception
                // with the original as inner exception.
                throw new Exception("Could not Load User Info", ex);
            }

            return returnList;
        }

       public struct TipUserAccountStruct
       {
           public Int32 UserID;
           public String Name;
           public Int32 AccountID;
       }
       /// <summary>
       /// Loads all active users and the active accounts of account type 7
       /// </summary>
       public static List<TipUserAccountStruct> GetTipUsersAccounts()
       {
           // The "<None>" placeholder comes first with both IDs -1, so the list is never empty and
           // -1 marks an unused ID.
           var ta = new TipUserAccountStruct {UserID = -1, Name = "<None>", AccountID = -1 };
           var tips = new List<TipUserAccountStruct> {ta};
           foreach (var u in SdlCache.Users.Where(a => (a.IsActive)).ToList())
           {
               ta = new TipUserAccountStruct
               {
                   UserID = u.UserID,
                   Name = SdlCache.UserDisplayName(u.UserID),
                   AccountID = -1
               };
               tips.Add(ta);
           }
           // User entries carry AccountID -1 and account entries carry UserID -1, so a caller can
           // tell which kind was picked.
           foreach (var u in SdlCache.Accounts.Where(a => (a.mIsActive && a.mAccountTypeID == 7)).ToList())
           {
               ta = new TipUserAccountStruct
               {
                   UserID = -1,
                   Name = u.mName,
                   AccountID = u.mAccountID
               };
               tips.Add(ta);
           }
           return tips;
       }

        private static User mapToClass(SdlUtils.SdlUser pUser)
        {
            return new User()
            {
                UserID = pUser.UserID,
                Firstname = pUser.Firstname,
                Lastname = pUser.Lastname,
                Password = pUser.LoginPassword,
                IsSuperUser = pUser.IsSuperUser
            };
        }

    }
}
