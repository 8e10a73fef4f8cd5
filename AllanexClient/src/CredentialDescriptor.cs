/*
 * Carries an email, a password and a remember-me flag, all freely settable, with no checks on
 * their values.
 */
namespace Allanex.Client
{
    internal class CredentialDescriptor
    {
        public CredentialDescriptor()
        {
        }

        public string email { get; set; }
        public string password { get; set; }
        public bool remember_me { get; set; }
    }
}
