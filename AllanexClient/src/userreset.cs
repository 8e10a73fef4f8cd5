namespace Allanex.Client
{
    /// <summary>
    /// Body of the request that asks the backend to mail a password reset code.
    /// </summary>
    internal class userreset
    {
        public userreset()
        {
        }

        public string email { get; set; }
    }
}
