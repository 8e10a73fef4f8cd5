public static class ArrayHelpers
{
	public static T FirstOrDefault<T>(T[] array)
	{
		return array.Length > 0 ? array[0] : default(T);
	}
}
