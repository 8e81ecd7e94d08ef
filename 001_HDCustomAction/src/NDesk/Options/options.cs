using System.Security.Permissions;

#if !LINQ
namespace NDesk.Options {
	public delegate void OptionAction<TKey, TValue> (TKey key, TValue value);

	public enum OptionValueType {
		None,
		Optional,
		Required,
	}
}
#endif
