/*
 * Holds a user name and password pair, with no logic of its own.
 */
namespace QuadeTia.SQLSynchronizer.Client.Core.ProfileType
{
    public class Credential
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
