namespace Allanex.Parameters
{
    /// <summary>
    /// Texts several dialogs show.
    /// </summary>
    public static class SharedMsgs
    {
        public const string LibDisplayError = "Library error";
        public const string WaitMessage = "Please wait...";
        public const string NotCredidentials = "The account e-mail or password is not valid.";
        public const string NoAccount = "No account";
        public const string More = "More";
        public const string UpdateAccount = "Update account";
        public const string FreeAccountPart1 = "Free account";
        public const string FreeAccountPart2 = "This source needs a paid account.";
    }
}
