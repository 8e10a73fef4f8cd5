// Stand-in for the program's hidden-string table: it decodes nothing and returns a fixed marker that holds the id.
public static class StringDecoder
{
	public static string GetString(int id)
	{
		return "hidden" + id;
	}
}
