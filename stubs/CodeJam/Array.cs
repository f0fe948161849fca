// Stand-in for CodeJam (not served by any registry): only the members crs calls, written from the calls.
namespace CodeJam
{
	/// <summary>Пустой массив элементов типа <typeparamref name="T"/>.</summary>
	public static class Array<T>
	{
		public static readonly T[] Empty = new T[0];
	}
}
