namespace Allanex.Parameters
{
	/// <summary>
	/// Texts shared by the windows and dialogs.
	/// </summary>
	public static class SharedMsgs
	{
		public static string LibDisplayError = "Library error";

		public static string WaitMessage = "Please wait...";

		public static string NotCredidentials = "No account e-mail and password are stored. Enter them in the settings first.";

		public static string NoAccount = "No account";

		public static string More = "More";

		public static string UpdateAccount = "Update account";

		public static string FreeAccountPart1 = "Free account";

		public static string FreeAccountPart2 = "This source needs a paid account. Learn more about the account types, or update your account.";
	}
}
