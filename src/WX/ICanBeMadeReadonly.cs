namespace WX
{
	/// <summary>
	/// An object whose setters can be shut off. MakeReadOnly returns the object itself.
	/// </summary>
	public interface ICanBeMadeReadonly
	{
		bool IsReadonly { get; }

		object MakeReadOnly();
	}
}
