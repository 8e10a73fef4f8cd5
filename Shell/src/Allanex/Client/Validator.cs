using System.Net.Mail;

namespace Allanex.Client
{
	public static class Validator
	{
		/// <summary>
		/// True for a single plain address such as "name@host.org"; display names, lists and
		/// addresses without a dot in the host are refused.
		/// </summary>
		public static bool EmailIsValid(string email)
		{
			if (string.IsNullOrWhiteSpace(email))
				return false;
			try
			{
				MailAddress address = new MailAddress(email);
				return address.Address == email && address.Host.Contains(".");
			}
			catch (System.FormatException)
			{
				return false;
			}
		}
	}
}
