// Stand-in for the store licence check of the packaged build: no licence can be had here, so it always answers unlicensed.
public static class LicenseCheck
{
	public static bool IsLicensed()
	{
		return false;
	}
}
