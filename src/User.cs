/*
 * Till user record, filled by Users from the shared user store, with the login password.
 */
namespace StandalonePOS
{
    public class User
    {

        public int UserID
        { get; set; }

        public string Firstname
        { get; set; }

        public string Lastname
        { get; set; }

        public string Password
        { get; set; }

        public bool IsSuperUser
        { get;set; }

    }
}
