namespace Allanex.Client
{
    /// <summary>
    /// Body of the request that sets a new password with the code the reset mail gave.
    /// </summary>
    internal class userconfirm
    {
        public userconfirm()
        {
        }

        public string email { get; set; }
        public string code { get; set; }
        public string new_password { get; set; }
    }
}
